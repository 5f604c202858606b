namespace DraleTecCore.Models.MedicalOperationSection;

/// <summary>The fields of a medical record that an edit changes.</summary>
public class MedicalOperationViewModel
{
    public int MedicalOperationId { get; set; }
    public DateTime OperationDate { get; set; }
    public string? Complaint { get; set; }
    public string? Diagnosis { get; set; }
    public string? Treatment { get; set; }
    public string? Notes { get; set; }
    /// <summary>Null keeps the record's doctor.</summary>
    public int? DoctorId { get; set; }
    public int ClinicBranchId { get; set; }
}

public class MedicalOperationSearchModel : BaseSearchModel
{
    public int? PatientId { get; set; }
    public int? DoctorId { get; set; }
    public DateTime? DateFrom { get; set; }
    public DateTime? DateTo { get; set; }
}

public class SuggestSearchModel
{
    public string SearchTerm { get; set; } = "";
}

/// <summary>A dictated or typed clinical note to split into the record's fields.</summary>
public class ParseClinicalNoteRequest
{
    public string Transcript { get; set; } = "";
    public int MedicalOperationTypeId { get; set; }
}

public class ParseClinicalNoteResult
{
    public string? Complaint { get; set; }
    public string? Diagnosis { get; set; }
    public string? Treatment { get; set; }
    public string? Notes { get; set; }
    /// <summary>Fields of the record's type, by camelCase name.</summary>
    public Dictionary<string, object?> TypeFields { get; set; } = new();
}
