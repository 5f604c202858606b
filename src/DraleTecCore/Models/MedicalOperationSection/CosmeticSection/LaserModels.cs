namespace DraleTecCore.Models.MedicalOperationSection.CosmeticSection;

/// <summary>The laser page's sessions: new and changed ones, and the ids of removed ones.</summary>
public class MP_LaserPageModel
{
    public List<MP_LaserFollowupModel>? Followup { get; set; }
    public List<int>? Followup_Deleted { get; set; }
}

/// <summary>One laser session row of the page; MP_LaserId is 0 for a new one.</summary>
public class MP_LaserFollowupModel
{
    public int MP_LaserId { get; set; }
    public DateTime? Date { get; set; }
    public double? Fluence { get; set; }
    public double? PulseDuration { get; set; }
    public int? NumberOfPulses { get; set; }
    public string? Area { get; set; }
    public double? Power { get; set; }
    public double? SpotSize { get; set; }
    public string? Cooling { get; set; }
    public string? Indication { get; set; }
    public string? Notes { get; set; }
    public int? DeviceId { get; set; }
}
