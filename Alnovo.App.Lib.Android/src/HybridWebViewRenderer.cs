/*
 * Hosts the shared HybridWebView on an Android WebView with scripts, DOM storage and a
 * DeviceFunctions bridge. It also attaches a chrome client that handles permission prompts, file
 * choosing and fullscreen video. The chrome client raises fullscreen events that the renderer
 * forwards to the element's commands. File choosing launches an activity and parks the WebView's
 * callback, and any camera output URI, in static fields, because the result reaches the activity
 * rather than this client.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Views;
using Android.Webkit;
using AndroidX.Core.Content;
using Java.IO;
using Alnovo.App.Lib.Android.Services;
using Alnovo.App.PCL;
using Alnovo.App.PCL.Interfaces;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using View = Android.Views.View;

[assembly: ExportRenderer(typeof(HybridWebView), typeof(Alnovo.App.Lib.Android.HybridWebViewRenderer))]

namespace Alnovo.App.Lib.Android
{
    public class EnterFullScreenRequestedEventArgs : EventArgs
    {
        public EnterFullScreenRequestedEventArgs(View view)
        {
            View = view;
        }

        public View View { get; }
    }

    public class HybridWebViewRenderer : WebViewRenderer
    {
        readonly Context _context;

        /// <summary>
        /// Request code the activity sees when either chooser branch returns.
        /// </summary>
        public static readonly int FILE_BROWSE_REQUEST_CODE = 110;
        public static readonly string IMAGE_FILE_PREFIX = "mi_IMG_";

        public static IValueCallback _filePathCallbackForImagePicker;
        public static global::Android.Net.Uri _filePathUriForImagePicker;

        public HybridWebViewRenderer(Context context) : base(context)
        {
            _context = context;
        }

        HybridWebView _webView;

        protected override void OnElementChanged(Xamarin.Forms.Platform.Android.ElementChangedEventArgs<Xamarin.Forms.WebView> e)
        {
            base.OnElementChanged(e);

            if (e.OldElement != null)
            {
                ((HybridWebView)e.OldElement).Cleanup();
            }

            // A new chrome client is made for each element, and its fullscreen events call back
            // into this renderer, which reads _webView when the event fires.
            if (e.NewElement != null)
            {
                var client = new HybridWebChromeClient();
                client.EnterFullscreenRequested += OnEnterFullscreenRequested;
                client.ExitFullscreenRequested += OnExitFullscreenRequested;
                Control.SetWebChromeClient(client);
                _webView = (HybridWebView)e.NewElement;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                ((HybridWebView)Element).Cleanup();
            }

            base.Dispose(disposing);
        }

        protected override global::Android.Webkit.WebView CreateNativeControl()
        {
            var webView = base.CreateNativeControl();
            webView.Settings.SetSupportMultipleWindows(false);
            webView.Settings.JavaScriptEnabled = true;
            webView.Settings.DomStorageEnabled = true;
            // Page scripts reach DeviceFunctions as window.Device; only the members
            // DeviceFunctions exposes to JavaScript can be called.
            webView.AddJavascriptInterface(new DeviceFunctions(), "Device");
            return webView;
        }

        void OnEnterFullscreenRequested(object sender, EnterFullScreenRequestedEventArgs eventArgs)
        {
            // Both commands are optional on the element; a missing or non-executable command means
            // the request is ignored.
            if (_webView.EnterFullScreenCommand != null && _webView.EnterFullScreenCommand.CanExecute(null))
            {
                _webView.EnterFullScreenCommand.Execute(eventArgs.View.ToView());
            }
        }

        void OnExitFullscreenRequested(object sender, EventArgs eventArgs)
        {
            if (_webView.ExitFullScreenCommand != null && _webView.ExitFullScreenCommand.CanExecute(null))
            {
                _webView.ExitFullScreenCommand.Execute(null);
            }
        }
    }

    //https://developer.android.com/reference/android/webkit/WebChromeClient.FileChooserParams

    public class HybridWebChromeClient : global::Android.Webkit.WebChromeClient
    {
        public HybridWebChromeClient() { }

        public override void OnPermissionRequest(PermissionRequest request)
        {
            // Only the portal's own pages get the camera or microphone.
            var portal = new Uri(DependencyService.Get<ISettings>().Host);
            // GetLeftPart(UriPartial.Authority) keeps the scheme, host and port, so a request is
            // granted only when all three match the configured Host; paths are ignored. Host must
            // be an absolute URI or the Uri constructor throws.
            if (new Uri(request.Origin.ToString()).GetLeftPart(UriPartial.Authority) == portal.GetLeftPart(UriPartial.Authority))
            {
                // Grants every resource the page asked for, such as camera and microphone
                // together.
                request.Grant(request.GetResources());
            }
            else
            {
                request.Deny();
            }
        }

        public override void OnProgressChanged(global::Android.Webkit.WebView view, int newProgress)
        {
            base.OnProgressChanged(view, newProgress);
        }

        public override bool OnShowFileChooser(global::Android.Webkit.WebView webView, IValueCallback filePathCallback,
           WebChromeClient.FileChooserParams fileChooserParams)
        {
            // The base result is ignored. Returning true below tells the WebView that
            // filePathCallback will be answered later, so it must eventually receive a value, even
            // null on cancel, or the page cannot open another chooser.
            base.OnShowFileChooser(webView, filePathCallback, fileChooserParams);
            HybridWebViewRenderer._filePathCallbackForImagePicker = filePathCallback;

            // Multiple selection is treated as the image case, where a camera capture is offered
            // alongside a gallery picker. Any other mode uses the page's own chooser intent,
            // widened to every MIME type.
            if (fileChooserParams.Mode == ChromeFileChooserMode.OpenMultiple)
            {
                File picturesDirectory = webView.Context.GetExternalFilesDir(
                    global::Android.OS.Environment.DirectoryPictures);

                // The prefix lets DroidMainPageOnAppearing find and delete these captures when the
                // main page next appears.
                string fileNameOfCameraFile = HybridWebViewRenderer.IMAGE_FILE_PREFIX
                    + DateTime.Now.ToString("yyyyMMdd_hhmmss") + ".jpg";

                // The authority must match a FileProvider registered for this package, or
                // GetUriForFile throws.
                global::Android.Net.Uri uriForFile =
                    FileProvider.GetUriForFile(webView.Context,
                    webView.Context.PackageName + ".provider",
                    new File(picturesDirectory, fileNameOfCameraFile));

                Intent cameraIntent = new Intent("android.media.action.IMAGE_CAPTURE");
                cameraIntent.PutExtra(MediaStore.ExtraOutput, uriForFile);

                // Kept so the result handler can hand the capture back, since the camera writes
                // the photo to this URI instead of returning it.
                HybridWebViewRenderer._filePathUriForImagePicker = uriForFile;

                Intent galleryIntent = new Intent("android.intent.action.PICK",
                    global::Android.Provider.MediaStore.Images.Media.ExternalContentUri);

                Intent pickerIntent = Intent.CreateChooser(galleryIntent, "Image Chooser");

                List<IParcelable> initialIntents = new List<IParcelable>();
                initialIntents.Add(cameraIntent);

                // Places the camera intent beside the gallery in the same chooser dialog.
                pickerIntent.PutExtra("android.intent.extra.INITIAL_INTENTS",
                    initialIntents.ToArray());

                Xamarin.Essentials.Platform.CurrentActivity.StartActivityForResult(
                    pickerIntent, HybridWebViewRenderer.FILE_BROWSE_REQUEST_CODE);
            }
            else
            {
                Intent intent = fileChooserParams.CreateIntent();
                intent.SetType("*/*");

                Xamarin.Essentials.Platform.CurrentActivity.StartActivityForResult(
                    intent, HybridWebViewRenderer.FILE_BROWSE_REQUEST_CODE);
            }

            return true;
        }

        public event EventHandler<EnterFullScreenRequestedEventArgs> EnterFullscreenRequested;

        public event EventHandler ExitFullscreenRequested;

        public override void OnHideCustomView()
        {
            ExitFullscreenRequested?.Invoke(this, EventArgs.Empty);
        }

        public override void OnShowCustomView(View view, ICustomViewCallback callback)
        {
            EnterFullscreenRequested?.Invoke(this, new EnterFullScreenRequestedEventArgs(view));
        }
    }
}
