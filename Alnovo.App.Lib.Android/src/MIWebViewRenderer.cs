/*
 * Creates an Android WebView with scripts enabled, no extra windows, and the DeviceFunctions
 * bridge exposed to page scripts as window.Device. Unlike HybridWebViewRenderer, it sets no chrome
 * client and leaves DOM storage at its default.
 */
using Android.Content;
using Xamarin.Forms.Platform.Android;
using AWebView = Android.Webkit.WebView;
using Object = Java.Lang.Object;
using Alnovo.App.Lib.Android.Services;

//https://forums.xamarin.com/discussion/82073/webview-android-popup-to-open-link

namespace Alnovo.App.Lib.Android
{
    public class MIWebViewRenderer : WebViewRenderer
    {
        protected override AWebView CreateNativeControl()
        {
            var webView = base.CreateNativeControl();
            webView.Settings.SetSupportMultipleWindows(false);
            webView.Settings.JavaScriptEnabled = true;
            webView.AddJavascriptInterface(new DeviceFunctions(), "Device");
            return webView;
        }

        public MIWebViewRenderer(Context context) : base(context)
        {
        }
    }
}
