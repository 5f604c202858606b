/*
 * Holds a patient's identity within a clinic and the records around it: a classification, a title,
 * uploaded files, visa types, and desk money transactions linked to procedure receipts through the
 * OperationRecordReceipt collection.
 */
using DraleTecModel.ClinicSection;
using DraleTecModel.ClinicUserSection;
using DraleTecModel.Interface;
using DraleTecModel.OperationRecordSection;

namespace DraleTecModel.PatientSection;

/// <summary>
/// ClinicId satisfies IClinicInterface, and Code is a number apart from the PatientId key;
/// FirstName and FullName are non-nullable while the second to fourth names are optional.
/// </summary>
public class Patient : IClinicInterface
{
    public int PatientId { get; set; }
    public int ClinicId { get; set; }
    public int Code { get; set; }
    public string FirstName { get; set; } = null!;
    public string? SecondName { get; set; }
    public string? ThirdName { get; set; }
    public string? FourthName { get; set; }
    public string FullName { get; set; } = null!;
    /// <summary>FullName normalised by BaseCommonHelper.SearchName.</summary>
    public string? SearchName { get; set; }
    public string? Mobile { get; set; }
    public string? Mobile2 { get; set; }
    /// <summary>
    /// GenderId has no navigation property, unlike PatientClassificationId and SurnameId, so it is
    /// a bare id.
    /// </summary>
    public int? GenderId { get; set; }
    public int? PatientClassificationId { get; set; }
    public PatientClassification? PatientClassification { get; set; }
    public int? SurnameId { get; set; }
    public Surname? Surname { get; set; }
}

public class PatientClassification
{
    public int PatientClassificationId { get; set; }
    public string Name { get; set; } = null!;
    public string? Icon { get; set; }
    public string? Color { get; set; }
}

/// <summary>A title put before a patient's name.</summary>
public class Surname
{
    public int SurnameId { get; set; }
    public string Name { get; set; } = null!;
}

public class PatientFile
{
    public int PatientFileId { get; set; }
    public int Code { get; set; }
    public string Name { get; set; } = null!;
    public int PatientId { get; set; }
    /// <summary>
    /// MedicalOperationId is nullable, so a file can belong to a patient without being tied to a
    /// medical record.
    /// </summary>
    public int? MedicalOperationId { get; set; }
}

public class PatientVisaType
{
    public int PatientVisaTypeId { get; set; }
    public string Name { get; set; } = null!;
}

/// <summary>Money a patient paid or got back at the desk, spread over procedure receipts.</summary>
public class PatientMoneyTransaction : BaseMultiUserTable, IClinicInterface
{
    public int PatientMoneyTransactionId { get; set; }
    public int ClinicId { get; set; }
    public int Code { get; set; }
    public int PatientId { get; set; }
    public Patient? Patient { get; set; }
    public int? PatientVisaTypeId { get; set; }
    public decimal PayCash { get; set; }
    public decimal PayVisa { get; set; }
    /// <summary>
    /// Refund sits beside PayCash and PayVisa on the same row, so one transaction can record money
    /// taken in and money given back.
    /// </summary>
    public decimal Refund { get; set; }
    public string? Notes { get; set; }
    public DateTime TransactionDate { get; set; }
    public int ClinicBranchId { get; set; }
    public ClinicBranch? ClinicBranch { get; set; }
    public int? CashLockerId { get; set; }
    public ClinicLocker? CashLocker { get; set; }
    public int? VisaLockerId { get; set; }
    public ClinicLocker? VisaLocker { get; set; }
    /// <summary>
    /// The two ClinicMoneyTransaction ids carry no navigation property, so reaching those rows
    /// takes a lookup by id.
    /// </summary>
    public int? CashClinicMoneyTransactionId { get; set; }
    public int? VisaClinicMoneyTransactionId { get; set; }
    public ClinicUser? Created { get; set; }
    public ClinicUser? Modified { get; set; }
    /// <summary>
    /// Starts as an empty list; PatientMoneyPackage also holds an OperationRecordReceipt
    /// collection.
    /// </summary>
    public ICollection<OperationRecordReceipt> OperationRecordReceipt { get; set; } = new List<OperationRecordReceipt>();
}
