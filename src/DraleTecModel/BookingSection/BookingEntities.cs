using DraleTecModel.ClinicSection;
using DraleTecModel.Interface;
using DraleTecModel.MedicalStaffSection;
using DraleTecModel.OperationSection;
using DraleTecModel.PatientSection;

namespace DraleTecModel.BookingSection;

/// <summary>
/// An appointment. A walk-in booking may have no linked patient and carry only PatientName and
/// PatientPhone.
/// </summary>
public class Booking : BaseMultiUserTable, IClinicInterface
{
    public int BookingId { get; set; }
    public int ClinicId { get; set; }
    public int Code { get; set; }
    public DateTime Date { get; set; }
    public TimeSpan? StartTime { get; set; }
    public TimeSpan? EndTime { get; set; }
    public bool IsTime { get; set; }
    public int? ReservationNumber { get; set; }
    public int DoctorId { get; set; }
    public Doctor Doctor { get; set; } = null!;
    public int? PatientId { get; set; }
    public Patient? Patient { get; set; }
    public string? PatientName { get; set; }
    public string? SearchPatientName { get; set; }
    public string? PatientPhone { get; set; }
    public int BookingStatusId { get; set; }
    public BookingStatus BookingStatus { get; set; } = null!;
    /// <summary>The doctor's side of the visit (a BookingStatusEnum value), null until the doctor acts.</summary>
    public int? DoctorStatus { get; set; }
    public int? ClinicRoomId { get; set; }
    public ClinicRoom? ClinicRoom { get; set; }
    public int ClinicBranchId { get; set; }
    public ClinicBranch ClinicBranch { get; set; } = null!;
    public string? Notes { get; set; }
    public bool? ConfirmByMessage { get; set; }
    public DateTime? ReservationMessageSentDate { get; set; }
    public int? TreatmentId { get; set; }
    public Treatment? Treatment { get; set; }
    public int? BookingForPerson { get; set; }
    public string? Email { get; set; }
    public string? Country { get; set; }
    public string? CountryCode { get; set; }
    public string? Whatsapp { get; set; }
    public ICollection<BookingOperation> BookingOperation { get; set; } = new List<BookingOperation>();
    public ICollection<BookingStatusLog> BookingStatusLog { get; set; } = new List<BookingStatusLog>();
    public ICollection<BookingDetail> BookingDetail { get; set; } = new List<BookingDetail>();
    public ICollection<ClinicPatientAppointment> ClinicPatientAppointment { get; set; } = new List<ClinicPatientAppointment>();
}

public class BookingOperation
{
    public int BookingOperationId { get; set; }
    public int BookingId { get; set; }
    public Booking Booking { get; set; } = null!;
    public int OperationId { get; set; }
    public Operation Operation { get; set; } = null!;
    /// <summary>Set once the operation has been recorded for the visit.</summary>
    public int? OperationRecordId { get; set; }
}

/// <summary>One status a booking entered, and when; LogType and LogId name a record the change came with.</summary>
public class BookingStatusLog : BaseMultiUserTable, IClinicInterface
{
    public int BookingStatusLogId { get; set; }
    public int ClinicId { get; set; }
    public int Code { get; set; }
    public int BookingId { get; set; }
    public Booking Booking { get; set; } = null!;
    public int BookingStatusId { get; set; }
    public string? LogType { get; set; }
    public int? LogId { get; set; }
}

public class BookingStatus
{
    public int BookingStatusId { get; set; }
    public string NameEn { get; set; } = null!;
    public string NameAr { get; set; } = null!;
    public string? Color { get; set; }
    public string? Icon { get; set; }
}

/// <summary>An action a user took on a booking from the queue.</summary>
public class BookingAction
{
    public int BookingActionId { get; set; }
    public int BookingId { get; set; }
}

public class Treatment
{
    public int Id { get; set; }
    public string Name { get; set; } = null!;
}

/// <summary>A follow-up appointment planned from a booking.</summary>
public class BookingDetail
{
    public int BookingDetailId { get; set; }
    public int BookingId { get; set; }
    public DateTime? AppointmnetDate { get; set; }
}

/// <summary>The patient's own request for a booking, with the details they gave.</summary>
public class ClinicPatientAppointment
{
    public int ClinicPatientAppointmentId { get; set; }
    public int BookingId { get; set; }
    public string? PatientFirstName { get; set; }
    public string? PatientLastName { get; set; }
    public string? ContactNumber { get; set; }
    public string? GetImagePath { get; set; }
}
