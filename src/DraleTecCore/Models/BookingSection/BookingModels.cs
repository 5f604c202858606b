/*
 * Carries the filters of the booking searches in and a queue row out. BookingSearchModel holds
 * every filter the searches read; the queue query uses Date, DoctorId, BookingId, ClinicRoomId,
 * ClinicBranchId, Status and DoctorStatuses, where a null id or a null or empty list filters
 * nothing. BookingViewModel flattens one Booking into a row, reading names through the Doctor and
 * Patient navigations that the queue query includes; HasAction comes from the caller, and
 * BookingStatusLogList is left for the caller to fill.
 */
using DraleTecModel.BookingSection;

namespace DraleTecCore.Models.BookingSection;

/// <summary>
/// Filters of the booking searches. Skip and Take page Search and the reports; Page (0-based)
/// and RowsPerPage page the queue of GetAllForSearch.
/// </summary>
public class BookingSearchModel : BaseSearchModel
{
    public DateTime? DateFrom { get; set; }
    public DateTime? DateTo { get; set; }
    /// <summary>A single day, for the queue.</summary>
    public DateTime? Date { get; set; }
    public string? PatientName { get; set; }
    public int? PatientId { get; set; }
    public List<string>? PatientPhoneList { get; set; }
    public int? DoctorId { get; set; }
    public int? BookingId { get; set; }
    public int? ClinicRoomId { get; set; }
    public List<int>? ClinicRoomList { get; set; }
    public int? ClinicBranchId { get; set; }
    public List<int>? ClinicBranchList { get; set; }
    public List<int>? BookingStatusList { get; set; }
    /// <summary>Booking statuses of the queue.</summary>
    public List<int>? Status { get; set; }
    /// <summary>Doctor statuses of the queue.</summary>
    public List<int>? DoctorStatuses { get; set; }
    public int? TreatmentId { get; set; }
    public int? BookingForPerson { get; set; }
    public string? KeyWord { get; set; }
    public int Page { get; set; }
    /// <summary>
    /// Defaults to 10 like the inherited Take; since Page counts from 0, Page 2 with this default
    /// is the third page of ten.
    /// </summary>
    public int RowsPerPage { get; set; } = 10;
}

/// <summary>A booking as the queue shows it.</summary>
public class BookingViewModel
{
    public BookingViewModel(Booking booking, bool hasAction)
    {
        BookingId = booking.BookingId;
        Code = booking.Code;
        Date = booking.Date;
        StartTime = booking.StartTime;
        EndTime = booking.EndTime;
        ReservationNumber = booking.ReservationNumber;
        DoctorId = booking.DoctorId;
        // Null when Doctor was not loaded with the booking.
        DoctorName = booking.Doctor?.Name;
        PatientId = booking.PatientId;
        // The linked patient's full name wins; a booking without a loaded Patient falls back to
        // the name typed on the booking, such as "Sara Ali" in the example.
        PatientName = booking.Patient?.FullName ?? booking.PatientName;
        PatientPhone = booking.PatientPhone;
        ClinicRoomId = booking.ClinicRoomId;
        ClinicBranchId = booking.ClinicBranchId;
        BookingStatusId = booking.BookingStatusId;
        DoctorStatus = booking.DoctorStatus;
        HasAction = hasAction;
    }

    public int? BookingId { get; set; }
    public int Code { get; set; }
    public DateTime Date { get; set; }
    public TimeSpan? StartTime { get; set; }
    public TimeSpan? EndTime { get; set; }
    public int? ReservationNumber { get; set; }
    public int DoctorId { get; set; }
    public string? DoctorName { get; set; }
    public int? PatientId { get; set; }
    public string? PatientName { get; set; }
    public string? PatientPhone { get; set; }
    public int? ClinicRoomId { get; set; }
    public int ClinicBranchId { get; set; }
    public int BookingStatusId { get; set; }
    public int? DoctorStatus { get; set; }
    /// <summary>A BookingAction exists for the booking.</summary>
    public bool HasAction { get; set; }
    /// <summary>
    /// The constructor leaves this null.
    /// </summary>
    public List<BookingStatusLogViewModel>? BookingStatusLogList { get; set; }
}

public class BookingStatusLogViewModel
{
    public int BookingId { get; set; }
    public string? LogType { get; set; }
    public int LogId { get; set; }
}
