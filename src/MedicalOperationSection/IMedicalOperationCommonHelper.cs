/*
 * Declares the medical-record jobs; inserting takes an entity plus its type while editing takes a
 * view model, and both carry the acting user's type, clinic and id.
 */
using DraleTecCore.Enums;
using DraleTecCore.Enums.Table;
using DraleTecCore.Models;
using DraleTecCore.Models.MedicalOperationSection;
using DraleTecModel.MedicalOperationSection;

namespace BeldaRex.MedicalOperationSection
{
    /// <summary>The jobs on medical records: add, edit, the last one of a type, search and suggestions.</summary>
    public interface IMedicalOperationCommonHelper
    {
        Task<MedicalOperation> InsertMedicalOperation(MedicalOperation data, MedicalOperationTypeEnum type, UserTypeEnum userType, int clinicId, string userId);
        Task<MedicalOperation> EditMedicalOperation(MedicalOperationViewModel model, UserTypeEnum userType, int clinicId, string userId);
        /// <summary>
        /// type is a plain int here, where InsertMedicalOperation takes a MedicalOperationTypeEnum.
        /// </summary>
        Task<object> CheckPreviousMedicalOperation(int type, int patientId, int clinicId);
        Task<SearchResponseViewModel> Search(MedicalOperationSearchModel model, int clinicId, bool showUser = false);
        Task<SearchResponseViewModel> SuggestByTerm(SuggestSearchModel model, int clinicId);
    }
}
