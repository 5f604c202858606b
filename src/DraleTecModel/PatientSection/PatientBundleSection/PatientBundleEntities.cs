/*
 * Models a bundle sold to a patient and the rows that hang off the sale: payments, sessions
 * consumed, sessions exchanged, refunds and money drawn from prepaid packages. Every child type
 * points back through PatientBundleId, and PatientBundle gathers them in collections.
 * GetPatientBundleRootIdsEffectivelyReversedAsync reads two of those collections together and
 * treats a sale as undone once its refunds reach its payments.
 */
using DraleTecCore.Enums.Table;
using DraleTecModel.BundleSection;
using DraleTecModel.ClinicSection;
using DraleTecModel.ClinicUserSection;
using DraleTecModel.Interface;
using DraleTecModel.OperationRecordSection;

namespace DraleTecModel.PatientSection.PatientBundleSection;

/// <summary>A bundle sold to a patient.</summary>
public class PatientBundle : BaseMultiUserTable, IClinicInterface
{
    public int PatientBundleId { get; set; }
    public int ClinicId { get; set; }
    /// <summary>
    /// Code is kept apart from the PatientBundleId key; IBaseCommonHelper.NextCode&lt;T&gt; takes a
    /// clinic id and accepts IClinicInterface types such as this one.
    /// </summary>
    public int Code { get; set; }
    public int PatientId { get; set; }
    /// <summary>
    /// The null! initialisers only quiet nullable warnings; Patient, Bundle and ClinicBranch can
    /// still be null on an instance whose related rows were not set or loaded, while the id
    /// properties hold the links.
    /// </summary>
    public Patient Patient { get; set; } = null!;
    public int BundleId { get; set; }
    public Bundle Bundle { get; set; } = null!;
    public int ClinicBranchId { get; set; }
    public ClinicBranch ClinicBranch { get; set; } = null!;
    public DateTime PurchaseDate { get; set; }
    public DateTime? ExpirationDate { get; set; }
    /// <summary>Sessions sold.</summary>
    public decimal Count { get; set; }
    /// <summary>Price of one session.</summary>
    public decimal Price { get; set; }
    public decimal TotalPrice { get; set; }
    public bool IsLock { get; set; }
    public string? Notes { get; set; }
    public PatientBundleStatusEnum PatientBundleStatus { get; set; }
    public ClinicUser? Created { get; set; }
    public ClinicUser? Modified { get; set; }
    /// <summary>
    /// The collections start as empty lists, so adding to or enumerating them on a freshly created
    /// instance needs no null check.
    /// </summary>
    public ICollection<PatientBundlePayment> PatientBundlePayment { get; set; } = new List<PatientBundlePayment>();
    public ICollection<PatientBundleConsuming> PatientBundleConsuming { get; set; } = new List<PatientBundleConsuming>();
    public ICollection<PatientBundleItemTransfer> PatientBundleItemTransfer { get; set; } = new List<PatientBundleItemTransfer>();
    public ICollection<ReturnedPatientBundle> ReturnedPatientBundle { get; set; } = new List<ReturnedPatientBundle>();
    public ICollection<PatientBundlePatientPackage> PatientBundlePatientPackage { get; set; } = new List<PatientBundlePatientPackage>();
}

public class PatientBundlePayment
{
    public int PatientBundlePaymentId { get; set; }
    public int PatientBundleId { get; set; }
    public decimal PayCash { get; set; }
    public decimal PayVisa { get; set; }
    /// <summary>
    /// PaymentAmount, not PayCash plus PayVisa, is what the reversal check sums as the money paid
    /// for the bundle.
    /// </summary>
    public decimal PaymentAmount { get; set; }
    public PaymentMethodEnum PaymentMethod { get; set; }
    public string? InvoiceNum { get; set; }
    public DateTime PaymentDate { get; set; }
}

/// <summary>Sessions of a bundle item used in an operation.</summary>
public class PatientBundleConsuming
{
    public int PatientBundleConsumingId { get; set; }
    public int PatientBundleId { get; set; }
    public int BundleItemId { get; set; }
    /// <summary>
    /// OperationRecordId and its navigation are nullable, so a consumption row need not be tied to
    /// an operation record.
    /// </summary>
    public int? OperationRecordId { get; set; }
    public OperationRecord? OperationRecord { get; set; }
    public int? ClinicOfferId { get; set; }
    public decimal Consuming { get; set; }
    public decimal BundleItemCount { get; set; }
    public int TotalPrice { get; set; }
    public string? Note { get; set; }
    public DateTime? BundleItemConsumingDate { get; set; }
    /// <summary>Null while the row stands.</summary>
    public bool? IsDeleted { get; set; }
}

/// <summary>Sessions of a bundle item exchanged for another operation.</summary>
public class PatientBundleItemTransfer
{
    public int PatientBundleItemTransferId { get; set; }
    public int PatientBundleId { get; set; }
    public int BundleItemId { get; set; }
    public int? OperationRecordId { get; set; }
    public OperationRecord? OperationRecord { get; set; }
    public decimal TransferValue { get; set; }
    public int ExchangePrice { get; set; }
    public DateTime? ExchangeDate { get; set; }
    public int? ClinicBranchId { get; set; }
    public ClinicBranch? ClinicBranch { get; set; }
}

/// <summary>Money given back for a sold bundle.</summary>
public class ReturnedPatientBundle : BaseMultiUserTable
{
    public int ReturnedPatientBundleId { get; set; }
    public int Code { get; set; }
    public int PatientBundleId { get; set; }
    /// <summary>
    /// RefundAmount is the field the reversal check sums: payments of 300 and 200 with one refund
    /// of 500 give 500 &gt;= 500, so the sale is hidden; a refund of 400 leaves it listed.
    /// </summary>
    public decimal RefundAmount { get; set; }
    public DateTime? ReturnDate { get; set; }
    public decimal Money { get; set; }
    public decimal PayCash { get; set; }
    public decimal PayVisa { get; set; }
    public string? Notes { get; set; }
    public DateTime TransactionDate { get; set; }
    /// <summary>
    /// ClinicLocker, CashLocker and VisaLocker are three separate optional links to ClinicLocker
    /// rows, each with its own id property.
    /// </summary>
    public int? ClinicLockerId { get; set; }
    public ClinicLocker? ClinicLocker { get; set; }
    public int? CashLockerId { get; set; }
    public ClinicLocker? CashLocker { get; set; }
    public int? VisaLockerId { get; set; }
    public ClinicLocker? VisaLocker { get; set; }
    public ClinicUser? Created { get; set; }
    public ClinicUser? Modified { get; set; }
}

/// <summary>Money paid toward a bundle from the patient's money package.</summary>
public class PatientBundlePatientPackage
{
    /// <summary>
    /// Both PatientBundle and PatientMoneyPackage hold collections of this row, so it joins the two
    /// with the amount Paid; one bundle can draw on several packages and one package can fund
    /// several bundles.
    /// </summary>
    public int PatientBundlePatientPackageId { get; set; }
    public int PatientBundleId { get; set; }
    public int PatientMoneyPackageId { get; set; }
    public decimal Paid { get; set; }
}
