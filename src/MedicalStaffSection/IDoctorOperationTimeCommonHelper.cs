namespace BeldaRex.MedicalStaffSection
{
    /// <summary>How long a procedure takes for a doctor.</summary>
    public interface IDoctorOperationTimeCommonHelper
    {
        Task<int> CalculateDoctorOperationTime(int operationId, int doctorId, int clinicId);
    }
}
