/*
 * Describes one file attachment, created by CApiRequest.AddFile.
 */
namespace RalneVel
{
    public class CApiFile
    {
        public string FilePath { get; set; }
        public string FieldName { get; set; }
        public string FileName { get; set; }
    }
}
