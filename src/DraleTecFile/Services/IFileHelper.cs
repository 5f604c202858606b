using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace BeldaRex.DraleTecFile.Services
{
    /// <summary>Files kept under the web root: uploads, report paths and downloads.</summary>
    public interface IFileHelper
    {
        Task<string> UploadFile(string path, IFormFileCollection files);
        string GetReportPath(int clinicId, string clinicUserId, string type, string extension);
        string UploadPath(string type);
        string UploadPath(string type, int clinicId);
        Task<IActionResult> DownloadFileURL(string fileUrl);
    }
}
