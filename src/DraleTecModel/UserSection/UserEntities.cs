using DraleTecModel.MedicalStaffSection;
using DraleTecModel.PatientSection;

namespace DraleTecModel.UserSection;

/// <summary>The sign-in account of a doctor.</summary>
public class DoctorUser
{
    public string Id { get; set; } = null!;
    public int DoctorId { get; set; }
    public Doctor Doctor { get; set; } = null!;
}

/// <summary>The sign-in account of a patient.</summary>
public class PatientUser
{
    public string Id { get; set; } = null!;
    public int PatientId { get; set; }
    public Patient Patient { get; set; } = null!;
}

/// <summary>A system manager's account.</summary>
public class Manger
{
    public string Id { get; set; } = null!;
    public string Name { get; set; } = null!;
}
