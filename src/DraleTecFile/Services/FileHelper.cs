/*
 * Stores and serves files under the app's wwwroot folder, creating target folders on demand. It
 * writes uploaded files under GUID-tagged names and builds time-stamped report paths. It also
 * returns a file as a download after checking that the requested path resolves inside wwwroot.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;

namespace BeldaRex.DraleTecFile.Services
{
    public class FileHelper : IFileHelper
    {
        private IWebHostEnvironment _hostingEnvironment;
        public FileHelper(IWebHostEnvironment env)
        {
            _hostingEnvironment = env;
        }
        [Produces("application/json")]
        [HttpPost, DisableRequestSizeLimit]
        public async Task<string> UploadFile(string path, IFormFileCollection files)
        {
            // UploadPath resolves the folder under wwwroot and already creates it.
            path = UploadPath(path);

            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            // Only the first file is saved, so the collection must contain at least one; an empty
            // file returns null.
            var file = files[0];
            if (file.Length > 0)
            {
                var fileList = Path.GetFileName(file.FileName).Split('.').Where(s => s != null && s != "").ToList();
                int fileLength = fileList.Count();

                // The GUID goes before the last dot-separated segment, e.g. "report.final.pdf"
                // becomes "report.final.<guid>.pdf". Empty segments are dropped, and a name with
                // no dot such as "notes" becomes ".<guid>.notes".
                var fileName = string.Join(".", fileList.Take(fileLength - 1).ToArray()) + "." + Guid.NewGuid().ToString() + "." + fileList[fileLength - 1];

                var fullPath = Path.Combine(path, fileName);

                using (var stream = new FileStream(fullPath, FileMode.Create))
                {
                    await file.CopyToAsync(stream);
                }
                // Returns the absolute path on disk, not a path relative to wwwroot.
                return fullPath;
            }
            return null;
        }
        public string GetReportPath(int clinicId, string clinicUserId, string type, string extension)
        {
            string destinationFolder = Path.Combine(_hostingEnvironment.ContentRootPath, "wwwroot", clinicId.ToString(), type);
            if (!Directory.Exists(destinationFolder))
            {
                Directory.CreateDirectory(destinationFolder);
            }
            // The name joins the UTC time, the user id and a random number from 0 to 9999998,
            // because Next's upper bound is exclusive; day and month names follow the current
            // culture. Only the folder is created here, not the file.
            var savedFilePath = Path.Combine(destinationFolder, DateTime.UtcNow.ToString("dddd,dd-MMMM-yyyyTHH-mm-ss") + "." + clinicUserId + "." + new Random().Next(0, 9999999).ToString() + "." + extension);
            return savedFilePath;
        }
        public string UploadPath(string type)
        {
            var diroutput = Path.Combine(_hostingEnvironment.ContentRootPath, "wwwroot", type);
            if (!Directory.Exists(diroutput))
            {
                Directory.CreateDirectory(diroutput);
            }
            return diroutput;
        }
        /// <summary>
        /// Same as the one-argument overload but nests the folder under the clinic id, e.g.
        /// wwwroot/7/xray.
        /// </summary>
        public string UploadPath(string type, int clinicId)
        {
            var diroutput = Path.Combine(_hostingEnvironment.ContentRootPath, "wwwroot", clinicId.ToString(), type);
            if (!Directory.Exists(diroutput))
            {
                Directory.CreateDirectory(diroutput);
            }
            return diroutput;
        }
        public async Task<IActionResult> DownloadFileURL(string fileUrl)
        {

            string rootPath = Path.GetFullPath(Path.Combine(
               _hostingEnvironment.ContentRootPath, "wwwroot"));
            // The trailing separator keeps a sibling folder such as "wwwroot2" from passing the
            // prefix check.
            string rootPrefix = Path.EndsInDirectorySeparator(rootPath)
                ? rootPath
                : rootPath + Path.DirectorySeparatorChar;
            // GetFullPath collapses ".." segments, so "../appsettings.json" resolves outside
            // wwwroot and is rejected below; a rooted fileUrl replaces rootPath in Path.Combine
            // and is rejected the same way.
            string filePath = Path.GetFullPath(Path.Combine(rootPath, fileUrl));
            // Paths are compared without case only on Windows, matching that file system.
            var comparison = OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;

            if (!filePath.StartsWith(rootPrefix, comparison))
            {
                throw new Exception("File not found : " + fileUrl);
            }

            if (!File.Exists(filePath))
            {
                throw new Exception("File not found : " + filePath);
            }

            // The whole file is buffered in memory so the file handle closes before the result is
            // returned; Position is reset so the response is read from the start.
            var memory = new MemoryStream();
            await using (var stream = new FileStream(filePath, FileMode.Open))
            {
                await stream.CopyToAsync(memory);
            }
            memory.Position = 0;

            return new FileStreamResult(memory, GetContentType(filePath))
            {
                FileDownloadName = Path.GetFileName(filePath)
            };
        }
        /// <summary>
        /// Maps the extension to a MIME type, with application/octet-stream for unknown extensions.
        /// </summary>
        private static string GetContentType(string path)
        {
            var provider = new FileExtensionContentTypeProvider();
            string contentType;
            if (!provider.TryGetContentType(path, out contentType))
            {
                contentType = "application/octet-stream";
            }
            return contentType;
        }
    }
}
