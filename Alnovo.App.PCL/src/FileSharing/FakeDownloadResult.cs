/*
 * Holds the fields of one download result: the input URL, its MIME type, a file name, and the data
 * with a flag saying whether it is Base64.
 */
namespace Alnovo.App.PCL.FileSharing
{
    public class FakeDownloadResult
    {
        public string InputUrl { get; set; }
        public string MimeType { get; set; }
        public string Filename { get; set; }
        public bool IsBase64 { get; set; }
        public string Data { get; set; }
    }
}
