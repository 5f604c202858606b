using DraleTecCore.Enums.Table;

namespace DraleTecCore.Models.PatientSection.PatientBundleSection;

/// <summary>
/// Filters of the sold-bundle searches. Search pages by Page (1-based) and TableLength when
/// UsePagination is set; MostUsedPackages pages by Skip and Take.
/// </summary>
public class PatientBundleSearchModel : BaseSearchModel
{
    public int? PatientId { get; set; }
    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }
    public List<PatientBundleStatusEnum>? PatientBundleStatusList { get; set; }
    public int? bundleId { get; set; }
    public List<int>? ClinicBranchList { get; set; }
    public bool UsePagination { get; set; }
    public int Page { get; set; } = 1;
    public int TableLength { get; set; } = 10;
}

/// <summary>One line of the sold-bundles spreadsheet: a bundle item with its bundle's totals.</summary>
public class PatientBundleExportRow
{
    public int? Code { get; set; }
    public string PatientName { get; set; } = null!;
    public string BundleName { get; set; } = null!;
    public string Status { get; set; } = null!;
    public DateTime PurchaseDate { get; set; }
    public DateTime? ExpirationDate { get; set; }
    public string ClinicBranch { get; set; } = null!;
    public decimal TotalPrice { get; set; }
    public decimal TotalPaid { get; set; }
    public decimal OverdueReceivables { get; set; }
    public string? OperationName { get; set; }
    public decimal Count { get; set; }
    public decimal Price { get; set; }
    public decimal TotalConsuming { get; set; }
    public decimal TotalTransfer { get; set; }
    public decimal RemainingCount { get; set; }
    public decimal RemainingMoney { get; set; }
}
