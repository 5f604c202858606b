namespace DraleTecCore.Models.ClinicUserSection;

/// <summary>Settings read from a clinic user's General row.</summary>
public class GeneralUserConfig
{
    public bool EnableBookCustomPackage { get; set; }
}
