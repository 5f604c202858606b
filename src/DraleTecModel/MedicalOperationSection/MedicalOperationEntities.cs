/*
 * Entity classes for clinical visit records. A MedicalOperation ties a patient, doctor, branch and
 * type to a date and the visit's free-text fields, and collects its files, doctor log rows and
 * laser sessions. The two log classes keep history as one row per assignment or branch move. Each
 * log row's inherited audit columns record who made the change and when. Every class except
 * MedicalOperationType carries ClinicId and a per-clinic Code.
 */
using DraleTecModel.Interface;
using DraleTecModel.MedicalOperationSection.CosmeticSection;
using DraleTecModel.MedicalStaffSection;
using DraleTecModel.PatientSection;

namespace DraleTecModel.MedicalOperationSection;

/// <summary>A clinical visit record: complaint, diagnosis and treatment, of one type.</summary>
public class MedicalOperation : BaseMultiUserTable, IClinicInterface
{
    public int MedicalOperationId { get; set; }
    public int ClinicId { get; set; }
    public int Code { get; set; }
    public int PatientId { get; set; }
    public Patient Patient { get; set; } = null!;
    public int DoctorId { get; set; }
    public Doctor Doctor { get; set; } = null!;
    /// <summary>
    /// ClinicBranchId is a plain int with no navigation. The branch moves sit in
    /// MedicalOperationClinicBranchLog, which has no collection here, so those rows must be queried
    /// by MedicalOperationId.
    /// </summary>
    public int ClinicBranchId { get; set; }
    public int MedicalOperationTypeId { get; set; }
    public MedicalOperationType MedicalOperationType { get; set; } = null!;
    public DateTime OperationDate { get; set; }
    public string? Complaint { get; set; }
    public string? Diagnosis { get; set; }
    public string? Treatment { get; set; }
    public string? Notes { get; set; }
    public ICollection<PatientFile> PatientFile { get; set; } = new List<PatientFile>();
    public ICollection<MedicalOperationDoctorLog> MedicalOperationDoctorLog { get; set; } = new List<MedicalOperationDoctorLog>();
    public ICollection<MP_Laser> MP_Laser { get; set; } = new List<MP_Laser>();
}

/// <summary>A kind of medical record and the screen that edits it.</summary>
public class MedicalOperationType
{
    public int MedicalOperationTypeId { get; set; }
    public string NameAr { get; set; } = null!;
    public string NameEn { get; set; } = null!;
    public string? DescriptionAr { get; set; }
    public string? DescriptionEn { get; set; }
    public string? Image { get; set; }
    /// <summary>
    /// Contorller and Url name the screen that edits records of this type; the seeded rows leave
    /// both null.
    /// </summary>
    public string? Contorller { get; set; }
    public string? Url { get; set; }
}

/// <summary>A doctor the record was assigned to, and when.</summary>
public class MedicalOperationDoctorLog : BaseMultiUserTable, IClinicInterface
{
    public int MedicalOperationDoctorLogId { get; set; }
    public int ClinicId { get; set; }
    public int Code { get; set; }
    public int MedicalOperationId { get; set; }
    public int DoctorId { get; set; }
    public Doctor Doctor { get; set; } = null!;
}

/// <summary>A branch the record was moved to, and when.</summary>
public class MedicalOperationClinicBranchLog : BaseMultiUserTable, IClinicInterface
{
    public int MedicalOperationClinicBranchLogId { get; set; }
    public int ClinicId { get; set; }
    public int Code { get; set; }
    public int MedicalOperationId { get; set; }
    public int ClinicBranchId { get; set; }
}
