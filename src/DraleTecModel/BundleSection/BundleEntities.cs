/*
 * Entity classes for packages of operations the clinic sells. A Bundle holds BundleItem rows, and
 * each item names one Operation with a session count and a unit price. Each item also links to the
 * patient consumption and transfer rows recorded against it. Bundle carries the ClinicId and
 * per-clinic Code of IClinicInterface. BundleItem has no clinic column and reaches its clinic only
 * through BundleId.
 */
using DraleTecModel.Interface;
using DraleTecModel.OperationSection;
using DraleTecModel.PatientSection.PatientBundleSection;

namespace DraleTecModel.BundleSection;

/// <summary>A package of operations the clinic sells; a child bundle has a ParentId.</summary>
public class Bundle : IClinicInterface
{
    public int BundleId { get; set; }
    public int ClinicId { get; set; }
    public int Code { get; set; }
    public string Name { get; set; } = null!;
    /// <summary>
    /// TotalPrice is stored on its own; nothing here derives it from the items' Count times Price.
    /// </summary>
    public decimal TotalPrice { get; set; }
    public bool IsLock { get; set; }
    public bool IsActive { get; set; }
    public bool ShowToPatient { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public int? PackageValidityByMonth { get; set; }
    public int? LimitedNumber { get; set; }
    /// <summary>
    /// ParentId is a plain int with no navigation, so loading a bundle does not bring its parent or
    /// children.
    /// </summary>
    public int? ParentId { get; set; }
    public ICollection<BundleItem> BundleItem { get; set; } = new List<BundleItem>();
}

/// <summary>An operation in a bundle: how many sessions, at what price each.</summary>
public class BundleItem
{
    public int BundleItemId { get; set; }
    public int BundleId { get; set; }
    public int OperationId { get; set; }
    public Operation Operation { get; set; } = null!;
    public int Count { get; set; }
    public decimal Price { get; set; }
    public ICollection<PatientBundleConsuming> PatientBundleConsuming { get; set; } = new List<PatientBundleConsuming>();
    public ICollection<PatientBundleItemTransfer> PatientBundleItemTransfer { get; set; } = new List<PatientBundleItemTransfer>();
}
