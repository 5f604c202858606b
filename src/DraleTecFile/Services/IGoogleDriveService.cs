using BeldaRex.DraleTecFile.Models;
using DraleTecCore.Models.PatientSection;
using Microsoft.AspNetCore.Http;

namespace BeldaRex.DraleTecFile.Services
{
    /// <summary>Clinic files kept in Google Cloud Storage, with a local copy under the web root.</summary>
    public interface IGoogleDriveService
    {
        Task<FileData?> UploadToGoogleDrive(DTOUploadFile model, string partType, int clinicId);
        Task<FileDownloadResult?> DownloadFromGoogleDrive(int typeId, string backupPath, string partType, int clinicId);
        Task<bool> DeleteFile(int typeId, string backupPath, string partType, int clinicId);
        Task<string?> GetURLByFileID(PatientFileViewModel model, HttpRequest request, string partType, int clinicId);
    }
}
