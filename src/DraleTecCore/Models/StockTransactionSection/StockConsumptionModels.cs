/*
 * Describes drug consumption from clinic stocks for listing: a filter of dates and id lists, and
 * one row type that can stand for either a drug used in an operation or a drug sold on a bill.
 * SourceType names which, and the row keeps each source's id pair as nullable fields beside the
 * shared drug, unit, patient, doctor and branch columns.
 */
namespace DraleTecCore.Models.StockTransactionSection;

public class StockConsumptionSearchModel : BaseSearchModel
{
    public DateTime? StockConsumptionDateFrom { get; set; }
    public DateTime? StockConsumptionDateTo { get; set; }
    public List<int>? ClinicBranchList { get; set; }
    public List<int>? DoctorList { get; set; }
    public List<int>? DrugCompanyList { get; set; }
    public List<int>? OperationList { get; set; }
    public List<int>? OperationCategoryList { get; set; }
}

public enum StockConsumptionSourceType
{
    ProcedureDrug = 1,
    SalesBill = 2,
}

/// <summary>A drug that left a stock: used in an operation, or sold on a bill.</summary>
public class StockConsumptionListItem
{
    public int RowId { get; set; }
    public StockConsumptionSourceType SourceType { get; set; }
    public int? OperationRecordDrugId { get; set; }
    public int? OperationRecordId { get; set; }
    public int? SalesBillItemId { get; set; }
    public int? SalesBillId { get; set; }
    public int DrugId { get; set; }
    public int DrugUnitId { get; set; }
    public int? ClinicStockId { get; set; }
    /// <summary>
    /// A decimal, so part of a unit can be counted.
    /// </summary>
    public decimal Count { get; set; }
    public DateTime? ExpirationDate { get; set; }
    public string? Notes { get; set; }
    public string? DrugName { get; set; }
    public string? DrugCompany { get; set; }
    public string? UnitName { get; set; }
    public int? PatientId { get; set; }
    public string? PatientName { get; set; }
    public string? DoctorName { get; set; }
    public int? DoctorId { get; set; }
    public DateTime OperationDate { get; set; }
    /// <summary>
    /// Kept as text, apart from the OperationDate value.
    /// </summary>
    public string? OperationTime { get; set; }
    public string? OperationName { get; set; }
    public string? BranchName { get; set; }
    public int ClinicBranchId { get; set; }
    public string? StockName { get; set; }
    public int? OperationId { get; set; }
    public int? OperationCategoryId { get; set; }
    public DateTime CreatedAt { get; set; }
    public decimal? CostInStore { get; set; }
}
