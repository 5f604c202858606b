/*
 * Entity classes for a clinic's setup: JSON settings documents by type, branches, rooms, lockers
 * and offers. Each carries ClinicId, and a room points to its branch by ClinicBranchId.
 */
using DraleTecCore.Enums;

namespace DraleTecModel.ClinicSection;

/// <summary>One JSON settings document of a clinic, by type.</summary>
public class ClinicConfig
{
    public int ClinicConfigId { get; set; }
    public int ClinicId { get; set; }
    public ClinicConfigTypeEnum TypeId { get; set; }
    /// <summary>
    /// Defaults to an empty JSON object, so a new row holds parseable JSON before any settings are
    /// written.
    /// </summary>
    public string Json { get; set; } = "{}";
}

public class ClinicBranch
{
    public int ClinicBranchId { get; set; }
    public int ClinicId { get; set; }
    public int Code { get; set; }
    public string Name { get; set; } = null!;
    /// <summary>Offset of the branch's wall clock from UTC, such as "03:00" or "-02:30".</summary>
    public string? UtcOffset { get; set; }
    public bool IsDeleted { get; set; }
}

public class ClinicRoom
{
    public int ClinicRoomId { get; set; }
    public int ClinicId { get; set; }
    public int Code { get; set; }
    public string Name { get; set; } = null!;
    public int ClinicBranchId { get; set; }
    /// <summary>
    /// Nullable although ClinicBranchId is required, so a room loaded without an include has a null
    /// branch.
    /// </summary>
    public ClinicBranch? ClinicBranch { get; set; }
}

public class ClinicLocker
{
    public int ClinicLockerId { get; set; }
    public int ClinicId { get; set; }
    public string Name { get; set; } = null!;
}

public class ClinicOffer
{
    public int ClinicOfferId { get; set; }
    public int ClinicId { get; set; }
    /// <summary>
    /// Price and Discount are double, unlike the decimal prices on operations and bundles, so sums
    /// mixing them need a conversion.
    /// </summary>
    public double Price { get; set; }
    public double Discount { get; set; }
}
