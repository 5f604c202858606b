namespace DraleTecCore.Models.PatientSection;

/// <summary>Filters of the patient-money searches; the dates are business days.</summary>
public class PatientMoneyTransactionSearchModel : BaseSearchModel
{
    public string? Notes { get; set; }
    public int? Code { get; set; }
    public int? PatientId { get; set; }
    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }
}

/// <summary>A stored patient file: its local web path and its path at the storage provider.</summary>
public class PatientFileViewModel
{
    public int PatientId { get; set; }
    public int PatientFileId { get; set; }
    public string? Path { get; set; }
    public string? BackupPath { get; set; }
}
