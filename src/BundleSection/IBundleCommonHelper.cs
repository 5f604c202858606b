using DraleTecCore.Models;
using DraleTecCore.Models.BundleSection;

namespace BeldaRex.BundleSection;

/// <summary>The clinic's bundles as a searchable list.</summary>
public interface IBundleCommonHelper
{
    Task<SearchResponseViewModel> Search(BundleSearchModel model, int clinicId);
}
