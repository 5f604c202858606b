using DraleTecCore.Enums;
using DraleTecModel.MedicalStaffSection;

namespace DraleTecModel.ClinicUserSection;

/// <summary>One JSON settings document of a clinic user, by type.</summary>
public class ClinicUserConfig
{
    public int ClinicUserConfigId { get; set; }
    public string ClinicUserId { get; set; } = null!;
    public ClinicUserConfigTypeEnum TypeId { get; set; }
    public string Json { get; set; } = "{}";
}

/// <summary>A staff account of a clinic, linked to the doctor, assistant or receptionist it is.</summary>
public class ClinicUser
{
    public string Id { get; set; } = null!;
    public int ClinicId { get; set; }
    public string Name { get; set; } = null!;
    public int? DoctorId { get; set; }
    public Doctor? Doctor { get; set; }
    public int? AssistantId { get; set; }
    public Assistant? Assistant { get; set; }
    public int? ReceptionistId { get; set; }
    public Receptionist? Receptionist { get; set; }
}

public class Assistant
{
    public int AssistantId { get; set; }
    public int ClinicId { get; set; }
    public string Name { get; set; } = null!;
}

public class Receptionist
{
    public int ReceptionistId { get; set; }
    public int ClinicId { get; set; }
    public string Name { get; set; } = null!;
}
