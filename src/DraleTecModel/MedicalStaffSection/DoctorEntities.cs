using DraleTecModel.Interface;

namespace DraleTecModel.MedicalStaffSection;

public class Doctor : BaseMultiUserTable, IClinicInterface
{
    public int DoctorId { get; set; }
    public int ClinicId { get; set; }
    public int Code { get; set; }
    public string Name { get; set; } = null!;
    public int? GenderId { get; set; }
    public string? Mobile { get; set; }
}

/// <summary>
/// Minutes a procedure takes. Doctor, operation and category are each optional: a row without a
/// doctor is the clinic's default, one without an operation or category is a wider default.
/// </summary>
public class DoctorOperationTime
{
    public int DoctorOperationTimeId { get; set; }
    public int ClinicId { get; set; }
    public int? DoctorId { get; set; }
    public int? OperationId { get; set; }
    public int? OperationCategoryId { get; set; }
    public int TimePerMinute { get; set; }
}

/// <summary>A doctor's weekly hours on one weekday; a null branch means every branch.</summary>
public class DoctorWorkingTime
{
    public int DoctorWorkingTimeId { get; set; }
    public int ClinicId { get; set; }
    public int DoctorId { get; set; }
    public int? BranchId { get; set; }
    public DayOfWeek DayOfWeek { get; set; }
    /// <summary>"HH:mm".</summary>
    public string StartTime { get; set; } = null!;
    public string EndTime { get; set; } = null!;
}

/// <summary>
/// A change to the weekly hours over a date range: other hours, or a cancelled day. Branch 0
/// means every branch.
/// </summary>
public class DoctorWorkingTimeException
{
    public int DoctorWorkingTimeExceptionId { get; set; }
    public int ClinicId { get; set; }
    public int DoctorId { get; set; }
    public int BranchId { get; set; }
    public DateTime DateFrom { get; set; }
    public DateTime DateTo { get; set; }
    public bool IsCancelled { get; set; }
    public string? StartTime { get; set; }
    public string? EndTime { get; set; }
    public DateTime CreatedDate { get; set; }
}
