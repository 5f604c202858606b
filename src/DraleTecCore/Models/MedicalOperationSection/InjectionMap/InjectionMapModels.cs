/*
 * Shapes the injection marks of a patient's body map: the zones that can be marked, the marks as
 * read back, the filter for reading them, and the inputs for saving. A mark is saved against a
 * zone id; the read model repeats the zone's code, names and view beside that id and adds
 * OperationDate, DoctorId and Code. Saving sends whole lists, so each save model carries
 * everything for its record.
 */
namespace DraleTecCore.Models.MedicalOperationSection.InjectionMap;

public class BodyZoneViewModel
{
    public int BodyZoneId { get; set; }
    /// <summary>
    /// null! only quiets the nullable warning; the string stays null until it is set.
    /// </summary>
    public string Code { get; set; } = null!;
    public string NameEn { get; set; } = null!;
    public string NameAr { get; set; } = null!;
    public int View { get; set; }
    public string? RegionGroup { get; set; }
    public string? SvgPathId { get; set; }
    public int SortOrder { get; set; }
}

public class PatientInjectionMarkViewModel
{
    public int PatientInjectionMarkId { get; set; }
    public int PatientId { get; set; }
    public int BodyZoneId { get; set; }
    public string? BodyZoneCode { get; set; }
    public string? BodyZoneNameEn { get; set; }
    public string? BodyZoneNameAr { get; set; }
    public int BodyZoneView { get; set; }
    public int MaterialType { get; set; }
    public decimal? Units { get; set; }
    public string? Notes { get; set; }
    public int? MedicalOperationId { get; set; }
    public DateTime OperationDate { get; set; }
    public int DoctorId { get; set; }
    public int Code { get; set; }
}

public class PatientInjectionMarkSearchModel
{
    /// <summary>
    /// Not nullable, so a search always names one patient; left unset it is 0.
    /// </summary>
    public int PatientId { get; set; }
    public int? MaterialType { get; set; }
    public DateTime? DateFrom { get; set; }
    public DateTime? DateTo { get; set; }
    public int? MedicalOperationId { get; set; }
}

/// <summary>The whole list of marks of one medical record; date and doctor default to the record's.</summary>
public class SavePatientInjectionMarksModel
{
    public int PatientId { get; set; }
    public int? MedicalOperationId { get; set; }
    public DateTime? OperationDate { get; set; }
    public int? DoctorId { get; set; }
    public List<PatientInjectionMarkInputModel>? Marks { get; set; }
}

public class PatientInjectionMarkInputModel
{
    public int BodyZoneId { get; set; }
    public int MaterialType { get; set; }
    public decimal? Units { get; set; }
    public string? Notes { get; set; }
}

/// <summary>The whole list of zones of one diet-history record.</summary>
public class SaveDietHistoryBodyZonesModel
{
    public int MedicalOperationId { get; set; }
    public List<int>? BodyZoneIds { get; set; }
}
