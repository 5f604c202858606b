using DraleTecCore.Enums;
using DraleTecCore.Models.MedicalOperationSection.CosmeticSection;

namespace BeldaRex.MedicalOperationSection.CosmeticSection
{
    /// <summary>The laser page of a medical record: the record with its sessions, and saving the sessions.</summary>
    public interface IMP_LaserCommonHelper
    {
        Task<object> View(int id, int clinicId, bool showUser = false);
        Task Edit(MP_LaserPageModel model, int medicalOperationId, UserTypeEnum userType, int clinicId, string userId);
    }
}
