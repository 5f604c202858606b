/*
 * Entity classes for laser sessions. Each MP_Laser row belongs to one medical record through
 * MedicalOperationId and can name the Device used. Every setting is nullable, so a session can be
 * saved partly filled.
 */
using DraleTecModel.Interface;

namespace DraleTecModel.MedicalOperationSection.CosmeticSection;

/// <summary>One laser session of a medical record.</summary>
public class MP_Laser : BaseMultiUserTable, IClinicInterface
{
    public int MP_LaserId { get; set; }
    public int ClinicId { get; set; }
    public int Code { get; set; }
    public int MedicalOperationId { get; set; }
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
    /// <summary>
    /// Optional: a null DeviceId leaves Device null, and the session still saves.
    /// </summary>
    public int? DeviceId { get; set; }
    public Device? Device { get; set; }
}

public class Device
{
    public int DeviceId { get; set; }
    public int ClinicId { get; set; }
    public string Name { get; set; } = null!;
}
