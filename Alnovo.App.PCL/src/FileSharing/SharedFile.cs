/*
 * Pairs a file name with its raw byte content for a shared file.
 */
namespace Alnovo.App.PCL.FileSharing
{
    public class SharedFile
    {
        public string FileName { get; set; }
        public byte[] FileContent { get; set; }
    }
}
