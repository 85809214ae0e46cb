/*
 * Sets up a Xamarin.Forms WebView that logs in by loading a hidden HTML form, which posts the
 * user's device details and PIN to the configured host, and then controls where the WebView goes.
 * The constructor reads the host from ISettings and builds the form; Initialise must be called
 * next to attach fresh cookies, both navigation handlers, the form and a MessagingCenter
 * subscription. Navigating cancels and reroutes downloads, helper-handled links, new-window links,
 * external-access pages and logoff or timeout pages. Navigated sends external pages back to the
 * last internal URL, which both handlers and the message share through one field.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;

using Alnovo.App.PCL.Behaviors;
using Alnovo.App.PCL.FileSharing;
using Alnovo.App.PCL.Helpers;
using Alnovo.App.PCL.Interfaces;
using Alnovo.App.PCL.Logging;
using Alnovo.App.PCL.Models;

using Xamarin.Essentials;
using Xamarin.Forms;

namespace Alnovo.App.PCL.Core
{
    public class DefaultWebViewInitialiser : IWebViewInitialiser
    {
        /// <summary>
        /// IsNewWindowRequested looks for this name followed by "=true" anywhere in the lowercased
        /// URL.
        /// </summary>
        const string NEW_WINDOW = "new-window";

        /// <summary>
        /// The dashboard path.
        /// </summary>
        public const string DashboardUrl = "/Account/ClientDefault";
        /// <summary>
        /// Regex patterns tested against the host of external pages in WebView_Navigated; a match
        /// suppresses the "ExternalNavigate" message.
        /// </summary>
        List<string> _internalDomains;
        /// <summary>
        /// Last URL on the host, set while navigating or through the
        /// "WebView_UpdateLastInternalUrl" message; while it is null, the dashboard URL is used
        /// instead.
        /// </summary>
        string _lastInternalUrl;
        protected FakeDownloadProcessor _fakeDownloadProcessor;
        protected LinkHelper _linkHelper;
        /// <summary>
        /// Comes from DependencyService and may be null, in which case fetched downloads are
        /// dropped.
        /// </summary>
        protected ISaveDownloadSomewhere _iSaveDownloadSomewhere;
        /// <summary>
        /// Null until Initialise runs, which is why Navigating reads its cookies with ?.
        /// </summary>
        protected WebView _webView;

        public Uri HostUri { get; private set; }

        /// <summary>
        /// Gets the login form.
        /// </summary>
        /// <value>The login form.</value>
        public string LoginForm { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="DefaultWebViewInitialiser"/> class.
        /// </summary>
        /// <param name="internalDomains">A list of internal domains that we consider relevant.</param>
        /// <param name="currentUser">The current user.</param>
        /// <param name="pin">The pin or password if username/password.</param>
        /// <param name="returnUrl"></param>
        public DefaultWebViewInitialiser(List<string> internalDomains, DeviceRegistrationModel currentUser, string pin, string returnUrl)
        {
            // A null list becomes empty, so the loop in WebView_Navigated needs no null check.
            _internalDomains = internalDomains ?? new List<string>();

            var settings = DependencyService.Get<ISettings>();
            // new Uri throws unless Host is an absolute URI; the base DefaultSettings.Host throws
            // NotImplementedException, so the registered settings must override it.
            HostUri = new Uri(settings.Host);
            _iSaveDownloadSomewhere = DependencyService.Get<ISaveDownloadSomewhere>();
            _fakeDownloadProcessor = new FakeDownloadProcessor(HostUri);
            _linkHelper = new LinkHelper();

            // Built once per instance; currentUser must not be null because the form reads its
            // properties.
            LoginForm = ConstructLoginForm(currentUser, pin, returnUrl);
        }

        /// <summary>
        /// Writes a file based on the FakeDownload
        /// </summary>
        /// <param name="result">Result.</param>
        protected void WriteTheFile(FakeDownloadResult result)
        {

            if (_iSaveDownloadSomewhere != null)
            {
                _iSaveDownloadSomewhere.SaveMe(result.Filename, result.MimeType, result.IsBase64, result.Data);
            }
        }

        /// <summary>
        /// Initialises the specified web view.
        /// </summary>
        /// <param name="webView">The webview instance.</param>
        /// <exception cref="ArgumentNullException">webview.</exception>
        /// <inheritdoc />
        public void Initialise(WebView webView)
        {
            if (webView == null)
            {
                throw new ArgumentNullException(nameof(webView));
            }
            // Kept so that download requests in WebView_Navigating get this WebView's cookie
            // container.
            _webView = webView;
            // create a new one and don't preserve cookies between launches
            webView.Cookies = new CookieContainer();
            webView.Navigating += WebView_Navigating;
            webView.Navigated += WebView_Navigated;

            // Loading this HTML runs its onload script, which submits the hidden form and starts
            // the login.
            webView.Source = new HtmlWebViewSource { Html = LoginForm };

            // Other code can update _lastInternalUrl by sending a string with this message name.
            MessagingCenter.Subscribe<string>(this, "WebView_UpdateLastInternalUrl", WebView_UpdateLastInternalUrl);

        }

        public void WebView_UpdateLastInternalUrl(string url)
        {
            _lastInternalUrl = url;
        }

        /// <summary>
        /// The event returns to the WebView at the first await, so every branch sets e.Cancel
        /// before awaiting anything.
        /// </summary>
        public async void WebView_Navigating(object sender, WebNavigatingEventArgs e)
        {
            // Downloads are cancelled in the WebView, fetched separately, and written only when
            // the result has a file name.
            if (_fakeDownloadProcessor.IsDownload(e.Url))
            {
                e.Cancel = true;
                var result = await _fakeDownloadProcessor.Process(e.Url, _webView?.Cookies);
                if (!string.IsNullOrEmpty(result.Filename))
                {
                    WriteTheFile(result);
                }
            }
            else // check if navigating to a link pdf/png/etc and handle in main page
            {
                // Links the helper accepts are passed to it, and the WebView stays on the current
                // page.
                if (_linkHelper.CanHandleUrl(e.Url))
                {
                    _linkHelper.HandleUrl(e.Url);
                    e.Cancel = true;
                    return;
                }

                // e.Url must be absolute here, because new Uri throws otherwise.
                Uri url = new Uri(e.Url);

                var isInternal = IsInternalNavigation(e.Url, HostUri);

                if (isInternal)
                {
                    // Recorded before the later checks, so even a page that is then cancelled or
                    // popped becomes the return target.
                    WebView_UpdateLastInternalUrl(url.ToString());
                }
         
                // Only links on other hosts open in the system browser; internal links with
                // new-window=true stay in the WebView.
                if (!isInternal && IsNewWindowRequested(e.Url))
                {
                    Logger.LogInformation($"Navigating externally to {e.Url} ({e.NavigationEvent})");
                    Launcher.OpenAsync(e.Url);
                    e.Cancel = true;
                    return;
                }

                if (isInternal)
                {
                    var path = url.PathAndQuery;
                    // Lowercased so that "/home/externalaccess" and "token=" match in any casing.
                    var lowerPath = path.ToLower();
                    // if nav to externalaccess item, open generateaccesstoken in browser
                    if (lowerPath.Contains("/home/externalaccess"))
                    {
                        // Cancelled before the request is awaited, so the WebView never loads this
                        // page itself.
                        e.Cancel = true;
                        string responseFromServer = string.Empty;
                        try
                        {
                            // A URL that already carries a token skips the request and opens as it
                            // is.
                            if (!lowerPath.Contains("token="))
                            {
                                // Replace is case-sensitive, so only the exact text
                                // "ExternalAccess" is swapped for "GenerateAccessToken"; the POST
                                // has an empty body.
                                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(e.Url.ToString().Replace("ExternalAccess", "GenerateAccessToken"));
                                request.Method = "POST";
                                request.ContentLength = 0;

                                using (StreamReader sr = new StreamReader((await request.GetResponseAsync()).GetResponseStream()))
                                {
                                    responseFromServer = sr.ReadToEnd();
                                }

                                // Takes the quoted value after a token key whose quotes are
                                // optional, e.g. {"token":"abc"} gives abc; with no match, the
                                // result is an empty string.
                                var token = Regex.Match(responseFromServer, "['\"]?token['\"]?\\s*:\\s*['\"](.*)['\"]").Groups[1].ToString();

                                if (!string.IsNullOrEmpty(token))
                                {
                                    // Appended with "&", e.g. "/Home/ExternalAccess?id=5" becomes
                                    // "/Home/ExternalAccess?id=5&token=abc".
                                    path = path + "&token=" + token;
                                }
                            }

                            // Rebuilds the absolute URL by putting the possibly extended path and
                            // query in place of the original ones.
                            var externalUrl = new Uri(url.AbsoluteUri.Replace(url.PathAndQuery, path));
                            
                            // GetLeftPart(UriPartial.Path) drops the query, so the token is not
                            // written to the log.
                            Logger.LogInformation($"Navigating externally to {externalUrl.GetLeftPart(UriPartial.Path)} ({e.NavigationEvent})");
                            Launcher.OpenAsync(externalUrl);
                        }
                        catch (Exception ex)
                        {
                            // On failure the navigation stays cancelled, and the message is shown
                            // through the "DisplayAlert" message.
                            Logger.LogException(ex);
                            MessagingCenter.Send(this, "DisplayAlert", "Error: " + ex.Message);
                        }
                    }

                    // This check also runs after the external-access branch; logged-off, timeout
                    // and root paths pop the current page with animation.
                    var absolutePath = url.AbsolutePath.ToLower();
                    if (absolutePath.EndsWith("device/loggedoff", StringComparison.InvariantCultureIgnoreCase) ||
                        absolutePath.EndsWith("device/timeout", StringComparison.InvariantCultureIgnoreCase) ||
                        absolutePath.Length == 0 || absolutePath == "/")
                    {
                        await App.Navigation.PopAsync(true);
                    }
                }
            }
        }

        /// <summary>
        /// Runs after each load; the handling of external pages depends on whether they contain a
        /// 'moneyinfo-body' element.
        /// </summary>
        public async void WebView_Navigated(object sender, WebNavigatedEventArgs e)
        {
            WebView webView = sender as WebView;

            if (!IsInternalNavigation(e.Url, HostUri))
            {
                if (webView != null)
                {
                    string hasMoneyInformation = null;
                    try
                    {
                        hasMoneyInformation = await webView.EvaluateJavaScriptAsync("(function() { var elem = document.getElementById('moneyinfo-body'); if (elem != null) { return 'true'; } else { return 'false'; } })();");
                    }
                    catch (Exception ex)
                    {
                        // A script failure stores the error text, which never equals "true", so
                        // the page is treated as lacking the element.
                        hasMoneyInformation = ex.Message;
                    }

                    if (hasMoneyInformation != "true")
                    {
                        // certain URLS should be considered "internal" and we'll just go back to them, not offer external vs back
                        bool shouldUseLast = true;
                        Uri url = new Uri(e.Url);
                        // Regex.Match is unanchored, so the pattern "corp" matches the host
                        // "intranet.corp.com".
                        foreach (var internalCheck in _internalDomains)
                        {
                            if (Regex.Match(url.Host, internalCheck).Success)
                            {
                                shouldUseLast = false;
                                break;
                            }
                        }

                        if (shouldUseLast)
                        {
                            // Falls back to the dashboard when no internal URL has been recorded
                            // yet.
                            MessagingCenter.Send(this, "ExternalNavigate", _lastInternalUrl ?? GetDashboardUrl());
                        }
                        return;
                    }
                }
            }
            else if (webView != null)
            {
                // set some info on the webview
                try
                {
                    // The script sets the page's _mi_webview_info to the JSON only when that
                    // variable is already truthy; any failure is only logged.
                    var info = WebViewInfo.Current.ToJsonString();
                    await webView.EvaluateJavaScriptAsync("(function() {if (_mi_webview_info) { _mi_webview_info = " + info + "; return 'ok'; }})();");
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                }
            }
        }


        /// <summary>
        /// Compares hosts ignoring case and ignores scheme, port and path; a relative url makes new
        /// Uri throw.
        /// </summary>
        bool IsInternalNavigation(string url, Uri webHost)
        {
            var urlHost = new Uri(url).Host.ToLower();

            return urlHost == webHost.Host.ToLower();
        }

        bool IsNewWindowRequested(string url)
        {
            // A plain substring test, so "?a=1&New-Window=TRUE" matches after lowercasing.
            return url.ToLower().Contains(NEW_WINDOW + "=true");
        }

        string GetDashboardUrl()
        {
            return new Uri(HostUri, DashboardUrl).ToString();
        }

        /// <summary>
        /// Constructs the login form that we'll post to the host.
        /// </summary>
        /// <returns>The login form.</returns>
        /// <param name="currentUser">Current user.</param>
        /// <param name="pin">Pin.</param>
        /// <param name="returnUrl"></param>
        string ConstructLoginForm(DeviceRegistrationModel currentUser, string pin, string returnUrl)
        {
            // The action is the host without its trailing slash plus /Device/DeviceLogin, with
            // returnUrl URL-encoded, e.g. "/a?b=1" becomes returnUrl=%2Fa%3Fb%3D1; all attribute
            // values are HTML-encoded so quotes cannot end the single-quoted attributes.
            string html = "<form style='width: 0; height: 0; display: none;' name='loginForm' id='loginForm' action='" + WebUtility.HtmlEncode(HostUri.AbsoluteUri.TrimEnd('/') + "/Device/DeviceLogin?returnUrl=" + WebUtility.UrlEncode(returnUrl)) + "' method='POST'>" +

            "<input name='Pin' value='" + WebUtility.HtmlEncode(pin) + "' />" +
            "<input name='LoginRef' value='" + WebUtility.HtmlEncode(currentUser.LoginRef) + "' />" +
            "<input name='Platform' value='" + WebUtility.HtmlEncode(currentUser.Platform) + "' />" +
            "<input name='DeviceId' value='" + WebUtility.HtmlEncode(currentUser.DeviceId) + "' />" +
            "<input name='ApplicationId' value='" + WebUtility.HtmlEncode(currentUser.ApplicationId) + "' />" +
            "<input name='PushNotificationToken' value='" + WebUtility.HtmlEncode(currentUser.PushNotificationToken) + "' />" +
            "<input name='Description' value='" + WebUtility.HtmlEncode(currentUser.Description) + "' />" +

            "</form>" +
            // the WebView does not seem compatible with assigning onsubmit= to the form, so we 
            // use this way to do it...
            "<script type='text/javascript'>" +
            "window.onload=function() { document.forms['loginForm'].submit(); }" +
            "</script>";

            return html;
        }
    }
}
