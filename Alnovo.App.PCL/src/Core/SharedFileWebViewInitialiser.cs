using System.Collections.Generic;
using Alnovo.App.PCL.FileSharing;
using Alnovo.App.PCL.Models;
using Xamarin.Forms;

namespace Alnovo.App.PCL.Core
{
    /// <summary>
    /// Logs in with the upload page as the return address and hands the shared file to it.
    /// </summary>
    public class SharedFileWebViewInitialiser : IWebViewInitialiser
    {
        readonly WebViewUpload upload;

        public DefaultWebViewInitialiser DefaultInitialiser { get; }

        public SharedFileWebViewInitialiser(ISharedFileLoader loader, List<string> internalDomains, DeviceRegistrationModel currentUser, string pin)
        {
            upload = new WebViewUpload(loader);
            DefaultInitialiser = new DefaultWebViewInitialiser(internalDomains, currentUser, pin, upload.GetUploadingUri().PathAndQuery);
        }

        public void Initialise(WebView webView)
        {
            DefaultInitialiser.Initialise(webView);

            // As in App.OnResume: the initialiser's handler comes back once the upload is handed on.
            webView.Navigated -= DefaultInitialiser.WebView_Navigated;
            upload.RegisterUploadHandler(webView, DefaultInitialiser.WebView_Navigated);
        }
    }
}
