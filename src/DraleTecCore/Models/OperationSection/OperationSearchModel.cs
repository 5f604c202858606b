/*
 * Filters of an operation search, paged by the Skip and Take inherited from BaseSearchModel.
 */
namespace DraleTecCore.Models.OperationSection;

public class OperationSearchModel : BaseSearchModel
{
    public string? OperationName { get; set; }
    public bool? IsActive { get; set; }
    public bool? IsLock { get; set; }
    public bool? ShowToPatient { get; set; }
    public int? operationCategoryId { get; set; }
}
