using System;
using Alnovo.App.PCL.Core;
using Alnovo.App.PCL.Interfaces;
using Alnovo.App.PCL.Logging;
using Xamarin.Forms;

namespace Alnovo.App.PCL.FileSharing
{
    /// <summary>
    /// Hands a file shared into the app to the host's upload page once it has loaded.
    /// </summary>
    public class WebViewUpload
    {
        public const string UploadPath = "Documents/Documents/Upload";

        readonly ISharedFileLoader loader;
        WebView webView;
        EventHandler<WebNavigatedEventArgs> next;

        public WebViewUpload(ISharedFileLoader loader)
        {
            this.loader = loader;
        }

        public Uri GetUploadingUri()
        {
            return new Uri(new Uri(DependencyService.Get<ISettings>().Host), UploadPath);
        }

        /// <summary>
        /// Waits for the upload page; <paramref name="next"/> gets the navigations after it.
        /// </summary>
        public void RegisterUploadHandler(WebView webView, EventHandler<WebNavigatedEventArgs> next)
        {
            this.webView = webView;
            this.next = next;
            webView.Navigated += WebView_Navigated;
        }

        async void WebView_Navigated(object sender, WebNavigatedEventArgs e)
        {
            if (!Uri.TryCreate(e.Url, UriKind.Absolute, out var url) || url.AbsolutePath.ToLower() != GetUploadingUri().AbsolutePath.ToLower())
            {
                return;
            }

            webView.Navigated -= WebView_Navigated;
            try
            {
                var file = Serialiser.Serialise(loader.SharedFile);
                // As with _mi_webview_info, the page takes the file only when it defines the variable.
                await webView.EvaluateJavaScriptAsync("(function() {if (_mi_shared_file) { _mi_shared_file = " + file + "; return 'ok'; }})();");
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
            finally
            {
                loader.Clear();
                webView.Navigated += next;
            }
        }
    }
}
