/*
 * Bundles a file stream, its content type (generic binary by default) and download name.
 */
using System.IO;

namespace BeldaRex.DraleTecFile.Models
{
    public class FileDownloadResult
    {
        public Stream Stream { get; set; } = null!;
        public string ContentType { get; set; } = "application/octet-stream";
        public string FileDownloadName { get; set; } = null!;
    }
}
