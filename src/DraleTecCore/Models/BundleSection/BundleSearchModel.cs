/*
 * Filters for IBundleCommonHelper.Search, with paging inherited as Skip and Take from
 * BaseSearchModel.
 */
namespace DraleTecCore.Models.BundleSection;

public class BundleSearchModel : BaseSearchModel
{
    public string? BundleName { get; set; }
    public bool? IsActive { get; set; }
    public bool? IsLock { get; set; }
    /// <summary>Only bundles without a parent.</summary>
    public bool TopLevelOnly { get; set; }
    public bool? ShowToPatient { get; set; }
}
