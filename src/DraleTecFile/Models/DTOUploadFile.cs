/*
 * Carries one upload's file stream, original file name and owning record id.
 */
using System.IO;

namespace BeldaRex.DraleTecFile.Models
{
    public class DTOUploadFile
    {
        public int DataId { get; set; }
        public Stream FileStream { get; set; } = null!;
        public string OriginalFileName { get; set; } = null!;
    }
}
