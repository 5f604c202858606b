using BeldaRex.DraleTecFile.Models;
using DraleTecCore.Models.PatientSection;
using Microsoft.AspNetCore.Http;

namespace BeldaRex.DraleTecFile.Services
{
    /// <summary>Clinic files kept in Azure Blob storage, with a local copy under the web root.</summary>
    public interface IAzureService
    {
        Task<FileData?> UploadToAzure(DTOUploadFile model, string partType, int clinicId);
        Task<FileDownloadResult?> DownloadFromAzure(int typeId, string fileName, string partType, int clinicId);
        Task<bool> DeleteFile(int typeId, string fileName, string partType, int clinicId);
        Task<string?> GetURLByFileID(PatientFileViewModel model, HttpRequest request, string partType, int clinicId);
    }
}
