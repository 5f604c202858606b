/*
 * Records a drug sale as a SalesBill header tied to a branch and a stock, its SalesBillItem lines
 * (a drug, one of that drug's units and a count), and SalesBillReceipt rows paying the bill from
 * money packages.
 */
using DraleTecModel.ClinicSection;
using DraleTecModel.MedicalStaffSection;
using DraleTecModel.PatientSection;

namespace DraleTecModel.StockTransactionSection.Sales;

/// <summary>Drugs sold from a stock, to a patient or over the counter.</summary>
public class SalesBill
{
    public int SalesBillId { get; set; }
    public int ClinicId { get; set; }
    /// <summary>
    /// PatientId and DoctorId are both optional, while ClinicBranchId and ClinicStockId are
    /// required.
    /// </summary>
    public int? PatientId { get; set; }
    public Patient? Patient { get; set; }
    public int? DoctorId { get; set; }
    public Doctor? Doctor { get; set; }
    public DateTime ReleaseDate { get; set; }
    public int ClinicBranchId { get; set; }
    public ClinicBranch ClinicBranch { get; set; } = null!;
    public int ClinicStockId { get; set; }
    public ClinicStock ClinicStock { get; set; } = null!;
    public DateTime CreatedDate { get; set; }
}

public class SalesBillItem
{
    public int SalesBillItemId { get; set; }
    public int ClinicId { get; set; }
    public int SalesBillId { get; set; }
    public SalesBill SalesBill { get; set; } = null!;
    public int DrugId { get; set; }
    public Drug Drug { get; set; } = null!;
    /// <summary>
    /// DrugUnitId picks a DrugUnit row, which pairs a drug with a shared Unit and may carry a Cost.
    /// </summary>
    public int DrugUnitId { get; set; }
    public DrugUnit DrugUnit { get; set; } = null!;
    public decimal Count { get; set; }
    public DateTime? ExpirationDate { get; set; }
    public string? Notes { get; set; }
}

/// <summary>Money paid toward a sales bill from a patient's money package.</summary>
public class SalesBillReceipt
{
    public int SalesBillReceiptId { get; set; }
    public int SalesBillId { get; set; }
    public int? PatientMoneyPackageId { get; set; }
    public decimal Paid { get; set; }
}
