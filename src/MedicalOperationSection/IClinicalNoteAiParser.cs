using DraleTecCore.Models.MedicalOperationSection;

namespace BeldaRex.MedicalOperationSection
{
    /// <summary>Splits a dictated or typed clinical note into the fields of a medical record.</summary>
    public interface IClinicalNoteAiParser
    {
        Task<ParseClinicalNoteResult> ParseAsync(ParseClinicalNoteRequest request, CancellationToken cancellationToken = default);
    }
}
