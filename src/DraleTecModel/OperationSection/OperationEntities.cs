/*
 * Entity classes for the procedures a clinic offers. An Operation carries its cost, flags, booking
 * instructions and an optional category. The drugs it uses and the branches that offer it are kept
 * in the OperationDrug and ClinicBranchOperation link rows.
 */
using DraleTecModel.Interface;

namespace DraleTecModel.OperationSection;

/// <summary>A procedure the clinic offers.</summary>
public class Operation : IClinicInterface
{
    public int OperationId { get; set; }
    public int ClinicId { get; set; }
    public int Code { get; set; }
    public string Name { get; set; } = null!;
    public string? Color { get; set; }
    public decimal Cost { get; set; }
    public bool IsActive { get; set; }
    public bool IsLock { get; set; }
    public bool ShowToPatient { get; set; }
    public bool RelatedToTime { get; set; }
    public string? BookingInstructions { get; set; }
    public int? OperationTypeId { get; set; }
    public int? OperationCategoryId { get; set; }
    /// <summary>
    /// Nullable, so an operation may have no category; this is the id DoctorOperationTime rows can
    /// match on.
    /// </summary>
    public OperationCategory? OperationCategory { get; set; }
    public ICollection<OperationDrug> OperationDrug { get; set; } = new List<OperationDrug>();
    public ICollection<ClinicBranchOperation> ClinicBranchOperation { get; set; } = new List<ClinicBranchOperation>();
}

public class OperationCategory
{
    public int OperationCategoryId { get; set; }
    public int ClinicId { get; set; }
    public string Name { get; set; } = null!;
}

/// <summary>A drug an operation uses.</summary>
public class OperationDrug
{
    public int OperationDrugId { get; set; }
    public int OperationId { get; set; }
    public int DrugId { get; set; }
}

/// <summary>A branch that offers an operation.</summary>
public class ClinicBranchOperation
{
    /// <summary>
    /// A link row with plain ints and no navigations. A branch offers the operation when such a row
    /// exists, and branch details must be joined in by ClinicBranchId.
    /// </summary>
    public int ClinicBranchOperationId { get; set; }
    public int OperationId { get; set; }
    public int ClinicBranchId { get; set; }
}
