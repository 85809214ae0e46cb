using Alnovo.App.PCL.Interfaces;
using Xamarin.Forms;

namespace Alnovo.App.PCL.Core
{
    /// <summary>
    /// WebViewInitialiser. When given a <see cref="WebView"/>, it initialises it,
    /// attaches a CookieContainer, and basically sets it
    /// up for attempting Forms Authentication to a Host.  The Host instance to use is inject'ed
    /// using DI.
    /// </summary>
    public interface IWebViewInitialiser
    {
        /// <summary>
        /// Initialises the specified webview, cookies, and login.
        /// </summary>
        void Initialise(WebView webView);
    }
}
