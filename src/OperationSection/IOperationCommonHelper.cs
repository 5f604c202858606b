/*
 * Declares one search over a clinic's procedures, filtered by an OperationSearchModel.
 */
using DraleTecCore.Models;
using DraleTecCore.Models.OperationSection;

namespace BeldaRex.OperationSection
{
    /// <summary>The clinic's procedures.</summary>
    public interface IOperationCommonHelper
    {
        Task<SearchResponseViewModel> Search(OperationSearchModel model, int clinicId);
    }
}
