/*
 * Holds a stored file's local path and cloud backup path.
 */
namespace BeldaRex.DraleTecFile.Models
{
    public class FileData
    {
        public string? Path { get; set; }
        public string? BackupPath { get; set; }
    }
}
