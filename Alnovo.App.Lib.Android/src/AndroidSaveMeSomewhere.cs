/*
 * Starts Android's create-document picker so the user can choose where a downloaded file is saved.
 * The file data and its Base64 flag are kept in static fields for whatever handles the picker's
 * result later. Any exception while launching the picker raises SaveFailed instead.
 */
using System;
using Android.Content;
using Alnovo.App.PCL.Interfaces;
using Xamarin.Essentials;

[assembly: Xamarin.Forms.Dependency(typeof(Alnovo.App.Lib.Android.AndroidSaveMeSomewhere))]

namespace Alnovo.App.Lib.Android
{
    public class AndroidSaveMeSomewhere : ISaveDownloadSomewhere
    {
        static string _theFileDataString;
        public string TheFileDataString
        {
            get => _theFileDataString;
            set => _theFileDataString = value;
        }

        static bool _theFileDataIsBase64;
        public bool TheFileDataIsBase64
        {
            get => _theFileDataIsBase64;
            set => _theFileDataIsBase64 = value;
        }

        public event EventHandler SaveFailed;

        public void OnSaveFailed()
        {
            SaveFailed?.Invoke(this, EventArgs.Empty);
        }

        public void SaveMe(string fileName, string mimeType, bool isBase64String, string data)
        {
            // The data is stored before launching because the picker returns asynchronously;
            // nothing is written to disk in this method.
            TheFileDataString = data;
            TheFileDataIsBase64 = isBase64String;

            try
            {
                var intent = new Intent(Intent.ActionCreateDocument);
                intent.AddCategory(Intent.CategoryOpenable);
                intent.PutExtra(Intent.ExtraTitle, fileName);
                intent.SetType(mimeType);

                // The result comes back to the current activity tagged with this code, so its
                // handler has to match 1.
                var requestCode = 1;
                Platform.CurrentActivity.StartActivityForResult(intent, requestCode);
            }
            catch
            {
                OnSaveFailed();
            }
        }
    }
}
