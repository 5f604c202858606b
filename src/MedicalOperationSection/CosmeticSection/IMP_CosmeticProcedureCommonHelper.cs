namespace BeldaRex.MedicalOperationSection.CosmeticSection;

/// <summary>The cosmetic procedures' helper; it has no jobs of its own yet.</summary>
public interface IMP_CosmeticProcedureCommonHelper
{
}
