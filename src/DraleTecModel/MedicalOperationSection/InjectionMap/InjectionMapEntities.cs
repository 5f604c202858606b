using DraleTecCore.Enums;

namespace DraleTecModel.MedicalOperationSection.InjectionMap;

/// <summary>An area of the face or body diagram; SvgPathId names its shape in the drawing.</summary>
public class BodyZone
{
    public int BodyZoneId { get; set; }
    public string Code { get; set; } = null!;
    public string NameEn { get; set; } = null!;
    public string NameAr { get; set; } = null!;
    /// <summary>Which drawing the zone is on (1 front, 2 side, 3 back).</summary>
    public int View { get; set; }
    public string? RegionGroup { get; set; }
    public string? SvgPathId { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; }
}

/// <summary>An injection given into one zone in a medical record.</summary>
public class PatientInjectionMark
{
    public int PatientInjectionMarkId { get; set; }
    public int ClinicId { get; set; }
    public int Code { get; set; }
    public int PatientId { get; set; }
    public int BodyZoneId { get; set; }
    public BodyZone BodyZone { get; set; } = null!;
    /// <summary>The material injected, such as a toxin or a filler.</summary>
    public int MaterialType { get; set; }
    public decimal? Units { get; set; }
    public string? Notes { get; set; }
    public int? MedicalOperationId { get; set; }
    public DateTime OperationDate { get; set; }
    public int DoctorId { get; set; }
    public UserTypeEnum CreatedByType { get; set; }
    public string? CreatedId { get; set; }
    public DateTime CreatedDate { get; set; }
}

/// <summary>A zone the patient named in a diet-history record.</summary>
public class DietHistoryBodyZone
{
    public int DietHistoryBodyZoneId { get; set; }
    public int ClinicId { get; set; }
    public int MedicalOperationId { get; set; }
    public int BodyZoneId { get; set; }
}
