namespace BeldaRex.MedicalStaffSection
{
    /// <summary>A doctor's working hours on a given date, at a branch.</summary>
    public interface IDoctorWorkingTimeCommonHelper
    {
        Task<bool> HasWorkingHoursForDate(int clinicId, int doctorId, int clinicBranchId, DateTime date);
        Task<(TimeSpan Start, TimeSpan End)?> GetWorkingHoursForDate(int clinicId, int doctorId, int clinicBranchId, DateTime date);
        Task<bool> IsWithinDoctorWorkingHours(int clinicId, int doctorId, int clinicBranchId, DateTime date, TimeSpan startTime, TimeSpan endTime);
    }
}
