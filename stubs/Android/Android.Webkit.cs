// Stand-in for Android's WebView (Android.Webkit): it loads pages with HTTP (the element's cookies
// kept), runs a page's onload form submission, reports each page to its WebViewClient, shows the
// scripts evaluated on it (there is no JavaScript engine: each evaluates to null), hands
// file-chooser requests to its WebChromeClient and shows the files the page receives.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Android.App;
using Android.Content;

namespace Android.Webkit
{
    public interface IValueCallback { void OnReceiveValue(Java.Lang.Object value); }

    public class WebSettings
    {
        public bool JavaScriptEnabled { get; set; }
        public bool DomStorageEnabled { get; set; }
        public bool SupportMultipleWindows { get; private set; }
        public void SetSupportMultipleWindows(bool support) => SupportMultipleWindows = support;
    }

    public class WebViewClient : Java.Lang.Object
    {
        public virtual bool ShouldOverrideUrlLoading(WebView view, string url) => false;
        public virtual void OnPageFinished(WebView view, string url) { }
        public virtual void OnReceivedError(WebView view, string url, string description) { }
    }

    public enum ChromeFileChooserMode { Open = 0, OpenMultiple = 1 }

    public class PermissionRequest : Java.Lang.Object
    {
        readonly string[] resources;
        public PermissionRequest(Net.Uri origin, string[] resources) { Origin = origin; this.resources = resources; }
        public Net.Uri Origin { get; }
        public string[] Granted { get; private set; }
        public bool Denied { get; private set; }
        public string[] GetResources() => resources;
        public void Grant(string[] granted) => Granted = granted;
        public void Deny() => Denied = true;
    }

    public class WebChromeClient : Java.Lang.Object
    {
        public virtual void OnPermissionRequest(PermissionRequest request) { }
        public virtual void OnProgressChanged(WebView view, int newProgress) { }
        public virtual bool OnShowFileChooser(WebView webView, IValueCallback filePathCallback, FileChooserParams fileChooserParams) => false;
        public virtual void OnShowCustomView(Views.View view, ICustomViewCallback callback) { }
        public virtual void OnHideCustomView() { }

        public interface ICustomViewCallback { void OnCustomViewHidden(); }

        public class FileChooserParams : Java.Lang.Object
        {
            public FileChooserParams(ChromeFileChooserMode mode) { Mode = mode; }
            public ChromeFileChooserMode Mode { get; }
            public Intent CreateIntent() => new Intent(Intent.ActionGetContent).AddCategory(Intent.CategoryOpenable);
        }
    }

    public class WebView : Views.ViewGroup
    {
        static readonly Regex FormTag = new Regex(@"<form[^>]*\baction='([^']*)'[^>]*\bmethod='([^']*)'", RegexOptions.IgnoreCase);
        static readonly Regex InputTag = new Regex(@"<input name='([^']*)' value='([^']*)'", RegexOptions.IgnoreCase);
        readonly List<string> history = new List<string>();

        public WebView(Context context) : base(context) { }
        public WebSettings Settings { get; } = new WebSettings();
        public string Url { get; private set; }
        public CookieContainer Cookies { get; set; } = new CookieContainer();
        public WebViewClient Client { get; private set; }
        public WebChromeClient ChromeClient { get; private set; }
        public Dictionary<string, Java.Lang.Object> JavascriptInterfaces { get; } = new Dictionary<string, Java.Lang.Object>();
        /// <summary>A view the page shows full screen (a video), until it asks to leave.</summary>
        public Views.View CustomView { get; private set; }

        public void SetWebViewClient(WebViewClient client) => Client = client;
        public void SetWebChromeClient(WebChromeClient client) => ChromeClient = client;
        /// <summary>
        /// Only stores the object under its name, and nothing here can call it; Android's WebView
        /// exposes it to the page's JavaScript under that name.
        /// </summary>
        public void AddJavascriptInterface(Java.Lang.Object obj, string name) => JavascriptInterfaces[name] = obj;
        public bool CanGoBack() => history.Count > 1;
        public void GoBack() { history.RemoveAt(history.Count - 1); var url = history.Last(); history.RemoveAt(history.Count - 1); Load(url, null); }
        public void LoadUrl(string url) => Load(url, null);

        /// <summary>Shows the HTML; a page whose onload submits its form goes on to post it.</summary>
        public void LoadDataWithBaseURL(string baseUrl, string html, string mimeType, string encoding, string historyUrl)
        {
            // No HTML is rendered or run. Only a page that has a form and a .submit() call does
            // anything: its inputs are posted to the form's action. Any other page just sets Url
            // to baseUrl.
            var form = FormTag.Match(html);
            if (form.Success && html.Contains(".submit()"))
            {
                var fields = InputTag.Matches(html).Cast<Match>().Select(m => new KeyValuePair<string, string>(WebUtility.HtmlDecode(m.Groups[1].Value), WebUtility.HtmlDecode(m.Groups[2].Value)));
                Load(WebUtility.HtmlDecode(form.Groups[1].Value), fields.ToList());
            }
            else Url = baseUrl;
        }

        /// <summary>A link on the page, followed unless the client takes it over.</summary>
        public void FollowLink(string url)
        {
            if (Client?.ShouldOverrideUrlLoading(this, url) == true) return;
            Load(url, null);
        }

        async void Load(string url, List<KeyValuePair<string, string>> form)
        {
            Url = url;
            history.Add(url);
            try
            {
                using (var handler = new HttpClientHandler { CookieContainer = Cookies })
                using (var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) })
                using (var reply = form == null ? await http.GetAsync(url) : await http.PostAsync(url, new FormUrlEncodedContent(form)))
                {
                    Url = history[history.Count - 1] = reply.RequestMessage.RequestUri.ToString();
                    // An HTTP error status goes to OnReceivedError here. Android's WebView reports
                    // it through onReceivedHttpError and still shows the returned page.
                    if (!reply.IsSuccessStatusCode) throw new HttpRequestException(((int)reply.StatusCode) + " " + reply.ReasonPhrase);
                }
                Client?.OnPageFinished(this, Url);
            }
            catch (Exception e)
            {
                Client?.OnReceivedError(this, Url, e.Message);
            }
        }

        public void EvaluateJavascript(string script, IValueCallback resultCallback)
        {
            AndroidOs.Show("page script: " + (script.Length > 110 ? script.Substring(0, 110) + "..." : script).Replace('\n', ' '));
            // No script runs, and every script gives the string null. Android's WebView runs the
            // script and passes its result, encoded as JSON.
            resultCallback?.OnReceiveValue(new Java.Lang.String("null"));
        }

        /// <summary>The page asks for a file (an input of type file).</summary>
        public void ShowFileChooser(bool multiple) =>
            ChromeClient?.OnShowFileChooser(this, new FileCallback(), new WebChromeClient.FileChooserParams(multiple ? ChromeFileChooserMode.OpenMultiple : ChromeFileChooserMode.Open));

        /// <summary>A video on the page goes full screen, or leaves it.</summary>
        public void ShowCustomView(bool show)
        {
            // The callback passed is null here, unlike Android, which gives a callback that
            // dismisses the full-screen view.
            if (show) ChromeClient?.OnShowCustomView(CustomView = new Views.View(Context), null);
            else { CustomView = null; ChromeClient?.OnHideCustomView(); }
        }

        class FileCallback : Java.Lang.Object, IValueCallback
        {
            public void OnReceiveValue(Java.Lang.Object value) =>
                AndroidOs.Show("page got files: " + (value is Java.Lang.JavaArray uris ? string.Join(" ", uris.Items.Select(u => u.ToString())) : "(none)"));
        }
    }
}
