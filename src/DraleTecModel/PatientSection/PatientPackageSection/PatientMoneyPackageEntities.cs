/*
 * Models money a patient pays into a clinic ahead of use. A PatientMoneyPackage records what came
 * in as cash, visa and redemption amounts, and reaches its spending through three collections:
 * procedure receipts, sales bill receipts and bundle links. Money handed back from it is kept as
 * ReturnedPatientMoneyPackage rows.
 */
using DraleTecModel.ClinicSection;
using DraleTecModel.ClinicUserSection;
using DraleTecModel.Interface;
using DraleTecModel.OperationRecordSection;
using DraleTecModel.PatientSection.PatientBundleSection;
using DraleTecModel.StockTransactionSection.Sales;

namespace DraleTecModel.PatientSection.PatientPackageSection;

/// <summary>Money a patient paid in advance, spent later on operations, sales and bundles.</summary>
public class PatientMoneyPackage : BaseMultiUserTable, IClinicInterface
{
    public int PatientMoneyPackageId { get; set; }
    public int ClinicId { get; set; }
    public int Code { get; set; }
    public int PatientId { get; set; }
    public Patient Patient { get; set; } = null!;
    public int? PatientVisaTypeId { get; set; }
    public PatientVisaType? PatientVisaType { get; set; }
    public decimal PayCash { get; set; }
    public decimal PayVisa { get; set; }
    public decimal PayRedemption { get; set; }
    public bool IsRedemption { get; set; }
    public int? RedemptionPoints { get; set; }
    public string? Notes { get; set; }
    public DateTime TransactionDate { get; set; }
    public int ClinicBranchId { get; set; }
    public ClinicBranch ClinicBranch { get; set; } = null!;
    /// <summary>
    /// IsConsumed is a stored flag, not derived here from the spending collections.
    /// </summary>
    public bool IsConsumed { get; set; }
    public int? CashLockerId { get; set; }
    public ClinicLocker? CashLocker { get; set; }
    public int? VisaLockerId { get; set; }
    public ClinicLocker? VisaLocker { get; set; }
    public int? CashClinicMoneyTransactionId { get; set; }
    public int? VisaClinicMoneyTransactionId { get; set; }
    /// <summary>
    /// These collections start empty; SalesBillReceipt.PatientMoneyPackageId is nullable, so not
    /// every sales receipt comes from a package.
    /// </summary>
    public ICollection<OperationRecordReceipt> OperationRecordReceipt { get; set; } = new List<OperationRecordReceipt>();
    public ICollection<SalesBillReceipt> SalesBillReceipt { get; set; } = new List<SalesBillReceipt>();
    public ICollection<PatientBundlePatientPackage> PatientBundlePatientPackage { get; set; } = new List<PatientBundlePatientPackage>();
    public ICollection<ReturnedPatientMoneyPackage> ReturnedPatientMoneyPackage { get; set; } = new List<ReturnedPatientMoneyPackage>();
}

/// <summary>Money given back from a money package.</summary>
public class ReturnedPatientMoneyPackage : BaseMultiUserTable
{
    /// <summary>
    /// Unlike ReturnedPatientBundle, it holds one Money amount and one locker link rather than
    /// separate cash and visa parts.
    /// </summary>
    public int ReturnedPatientMoneyPackageId { get; set; }
    public int Code { get; set; }
    public int PatientMoneyPackageId { get; set; }
    public int? ClinicLockerId { get; set; }
    public ClinicLocker? ClinicLocker { get; set; }
    /// <summary>
    /// ClinicMoneyTransactionId is a bare id with no navigation property.
    /// </summary>
    public int? ClinicMoneyTransactionId { get; set; }
    public decimal Money { get; set; }
    public string? Notes { get; set; }
    public DateTime TransactionDate { get; set; }
    public ClinicUser? Created { get; set; }
    public ClinicUser? Modified { get; set; }
}
