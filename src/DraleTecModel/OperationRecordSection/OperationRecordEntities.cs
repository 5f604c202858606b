/*
 * Entity classes for operations done for patients and the money tied to them. An OperationRecord
 * names the patient, doctor, operation and branch, with a date and an optional time.
 * OperationRecordDrug rows record the drug amounts used for it, each from an optional stock.
 * OperationRecordReceipt rows split what was paid across payment sources. A
 * ReturnedOperationRecordReceipt records money given back against a desk payment, optionally
 * naming the receipt, the record and a locker.
 */
using DraleTecModel.ClinicSection;
using DraleTecModel.ClinicUserSection;
using DraleTecModel.Interface;
using DraleTecModel.MedicalStaffSection;
using DraleTecModel.OperationSection;
using DraleTecModel.PatientSection;
using DraleTecModel.StockTransactionSection;

namespace DraleTecModel.OperationRecordSection;

/// <summary>An operation done for a patient.</summary>
public class OperationRecord
{
    public int OperationRecordId { get; set; }
    public int ClinicId { get; set; }
    public int PatientId { get; set; }
    public Patient Patient { get; set; } = null!;
    public int DoctorId { get; set; }
    public Doctor Doctor { get; set; } = null!;
    public int OperationId { get; set; }
    public Operation Operation { get; set; } = null!;
    public int ClinicBranchId { get; set; }
    public ClinicBranch ClinicBranch { get; set; } = null!;
    /// <summary>
    /// The date and the "HH:mm" time text are kept apart, so ordering records by moment needs both
    /// fields.
    /// </summary>
    public DateTime OperationDate { get; set; }
    /// <summary>"HH:mm".</summary>
    public string? OperationTime { get; set; }
}

/// <summary>A drug used in an operation, taken from a stock.</summary>
public class OperationRecordDrug
{
    public int OperationRecordDrugId { get; set; }
    public int ClinicId { get; set; }
    public int OperationRecordId { get; set; }
    public OperationRecord OperationRecord { get; set; } = null!;
    public int DrugId { get; set; }
    public Drug Drug { get; set; } = null!;
    public int DrugUnitId { get; set; }
    public DrugUnit DrugUnit { get; set; } = null!;
    public int? ClinicStockId { get; set; }
    public ClinicStock? ClinicStock { get; set; }
    /// <summary>
    /// Decimal so that part of a unit can be recorded, measured in the DrugUnit named by
    /// DrugUnitId.
    /// </summary>
    public decimal Count { get; set; }
    public DateTime? ExpirationDate { get; set; }
    public string? Notes { get; set; }
}

/// <summary>Money paid toward an operation, from a desk payment, a money package or a bundle.</summary>
public class OperationRecordReceipt
{
    public int OperationRecordReceiptId { get; set; }
    public int? OperationRecordId { get; set; }
    public OperationRecord? OperationRecord { get; set; }
    /// <summary>
    /// Each payment source has its own nullable id; a receipt's source is read from which of these
    /// ids is set.
    /// </summary>
    public int? PatientMoneyTransactionId { get; set; }
    public int? PatientMoneyPackageId { get; set; }
    public int? PatientBundleId { get; set; }
    public int? PatientBundleItemTransferId { get; set; }
    public decimal Paid { get; set; }
}

/// <summary>Money given back from an operation receipt of a desk payment.</summary>
public class ReturnedOperationRecordReceipt : BaseMultiUserTable, IClinicInterface
{
    public int ReturnedOperationRecordReceiptId { get; set; }
    public int ClinicId { get; set; }
    public int Code { get; set; }
    public int PatientMoneyTransactionId { get; set; }
    /// <summary>
    /// These are plain optional ints, while PatientMoneyTransactionId is required. A return
    /// therefore always names a desk payment even when it names no single receipt or record.
    /// </summary>
    public int? OperationRecordReceiptId { get; set; }
    public int? OperationRecordId { get; set; }
    public OperationRecord? OperationRecord { get; set; }
    public int? ClinicLockerId { get; set; }
    public ClinicLocker? ClinicLocker { get; set; }
    public int? ClinicMoneyTransactionId { get; set; }
    public decimal Money { get; set; }
    public string? Notes { get; set; }
    public DateTime TransactionDate { get; set; }
    public ClinicUser? Created { get; set; }
    public ClinicUser? Modified { get; set; }
}
