using System;
using System.Collections.Generic;
using Android.OS;
using Alnovo.App.Lib.Android;
using Alnovo.App.PCL.Interfaces;

[assembly: Xamarin.Forms.Dependency(typeof(Alnovo.App.Lib.Android.DroidMainPageOnAppearing))]

namespace Alnovo.App.Lib.Android
{
    /// <summary>
    /// Runs the processing needed when the main page appears.
    /// </summary>
    public class DroidMainPageOnAppearing : IMainPageOnAppearing
    {
        /// <summary>
        /// Cleanup errors go to the console and are swallowed, so they never stop the main page
        /// appearing.
        /// </summary>
        public void DoProcessing()
        {
            try
            {
                DeletePreviouslyCreatedCameraFiles();
            }
            catch
            {
                Console.WriteLine("DroidMainPageOnAppearing FAILURE");
            }
        }

        /// <summary>
        /// We have to do this to remove image files we took earlier
        /// </summary>
        private void DeletePreviouslyCreatedCameraFiles()
        {
            // The camera writes into the app's own pictures folder (see HybridWebChromeClient).
            var rootFile = global::Android.App.Application.Context.GetExternalFilesDir(
                global::Android.OS.Environment.DirectoryPictures);

            // ListFiles returns null when the folder is missing or unreadable. In that case
            // nothing is deleted.
            var files = rootFile.ListFiles();

            if (files != null)
            {
                var fileListing = new List<Java.IO.File>();

                for (var i = 0; i < files.Length; i++)
                {
                    // Only files with the camera prefix are removed. Other pictures in the folder
                    // are kept.
                    if (files[i].Name.StartsWith(HybridWebViewRenderer.IMAGE_FILE_PREFIX))
                    {
                        fileListing.Add(files[i]);
                    }
                }

                if (fileListing.Count > 0)
                {
                    Console.WriteLine("lkjlk");

                    // Each Delete result is ignored. A file that fails to delete is retried on the
                    // next appearance.
                    fileListing.ForEach(a => a.Delete());
                }
            }
        }
    }
}
