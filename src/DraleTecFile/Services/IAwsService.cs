using BeldaRex.DraleTecFile.Models;
using DraleTecCore.Models.PatientSection;
using Microsoft.AspNetCore.Http;

namespace BeldaRex.DraleTecFile.Services
{
    /// <summary>Clinic files kept in S3, with a local copy under the web root.</summary>
    public interface IAwsService
    {
        Task<FileData> AWSUploadFile(DTOUploadFile model, string partType, int clinicId);
        Task<FileDownloadResult> DownloadAWSFile(int typeId, string fileName, string partType, int clinicId);
        Task<bool> DeleteAWSFile(int typeId, string fileName, string partType, int clinicId);
        Task<string> GetURLByFileID(PatientFileViewModel model, HttpRequest request, string partType, int clinicId);
    }
}
