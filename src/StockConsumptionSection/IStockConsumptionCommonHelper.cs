using DraleTecCore.Models;
using DraleTecCore.Models.StockTransactionSection;
using DraleTecModel.OperationRecordSection;

namespace BeldaRex.Interfaces
{
    /// <summary>Drugs that left the stocks: used in procedures or sold on bills.</summary>
    public interface IStockConsumptionCommonHelper
    {
        /// <summary>One page of the merged rows, newest first, with the count of all of them.</summary>
        Task<SearchResponseViewModel> Search(StockConsumptionSearchModel model, int clinicId);

        /// <summary>Every merged row, newest first, without paging.</summary>
        Task<List<StockConsumptionListItem>> GetAllRows(StockConsumptionSearchModel model, int clinicId);

        /// <summary>The procedure drugs matching the filters, as a query the caller can compose on.</summary>
        IQueryable<OperationRecordDrug> GenerateQuery(StockConsumptionSearchModel model, int clinicId);
    }
}
