using DraleTecCore.Models;
using DraleTecCore.Models.PatientSection.PatientBundleSection;

namespace BeldaRex.PatientSection;

/// <summary>Bundles sold to patients: the search screen, its spreadsheet exports and the most used packages.</summary>
public interface IPatientBundleCommonHelper
{
    Task<SearchResponseViewModel> Search(PatientBundleSearchModel model, int clinicId, bool showUser = false);
    Task<List<PatientBundleExportRow>> GetExportRows(PatientBundleSearchModel model, int clinicId, bool showUser = false);
    Task<List<PatientBundleExportRow>> GetExportList(PatientBundleSearchModel model, int clinicId);
    Task<SearchResponseViewModel> MostUsedPackages(PatientBundleSearchModel model, bool showUser, int? clinicId);
}
