/*
 * Declares one search over a clinic's money packages; showUser defaults to false.
 */
using DraleTecCore.Models;
using DraleTecCore.Models.PatientSection.PatientPackageSection;

namespace BeldaRex.PatientSection;

/// <summary>A clinic's prepaid patient money packages.</summary>
public interface IPatientMoneyPackageCommonHelper
{
    Task<SearchResponseViewModel> Search(PatientMoneyPackageSearchModel model, int clinicId, bool showUser = false);
}
