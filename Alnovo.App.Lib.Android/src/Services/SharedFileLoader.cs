/*
 * Keeps a PDF sent to the app by a SEND intent in a static field, shared by the DependencyService
 * instance and the static ProcessIntent. Only the application/pdf type with a stream Uri extra is
 * read. The whole content is copied into memory and named after the Uri's last path segment; it
 * replaces any earlier file.
 */
using System.IO;
using Android.Content;
using Alnovo.App.Lib.Android.Services;
using Alnovo.App.PCL.FileSharing;
using Xamarin.Forms;

[assembly: Dependency(typeof(SharedFileLoader))]

namespace Alnovo.App.Lib.Android.Services
{
    /// <summary>
    /// A PDF shared into the app; the intent handlers and the app's instance share it.
    /// </summary>
    public class SharedFileLoader : ISharedFileLoader
    {
        static SharedFile _sharedFile;

        public SharedFile SharedFile
        {
            get => _sharedFile;
            set => _sharedFile = value;
        }

        public void Clear()
        {
            _sharedFile = null;
        }

        public static void ProcessIntent(ContentResolver contentResolver, Intent intent)
        {
            if (intent?.Action != Intent.ActionSend || intent.Type != "application/pdf")
            {
                return;
            }

            if (!(intent.GetParcelableExtra(Intent.ExtraStream) is global::Android.Net.Uri uri))
            {
                return;
            }

            using (var input = contentResolver.OpenInputStream(uri))
            using (var memory = new MemoryStream())
            {
                input.CopyTo(memory);
                // The field is set only after the copy completes, so a read that throws leaves the
                // earlier file in place.
                _sharedFile = new SharedFile { FileName = uri.LastPathSegment, FileContent = memory.ToArray() };
            }
        }
    }
}
