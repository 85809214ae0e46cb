/*
 * Hosts the Xamarin.Forms app on Android and routes incoming intents to it. MainActivity
 * initialises Essentials and Forms, loads the shared App and follows the system theme. It passes
 * each launch or later intent first to the Firebase plugin, then to the shared-file, deep-link and
 * notification loaders. It also asks for camera and storage permissions, writes a pending download
 * to a user-chosen document when request code 1 returns, and answers the web view's file picker
 * through static members of HybridWebViewRenderer. MainApplication sets up Firebase push and turns
 * received payloads that carry an ApplicationUrl into local notifications that reopen
 * MainActivity.
 */
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Webkit;
using Android.Widget;
using AndroidX.Core.App;
using Java.Interop;
using Alnovo.App.Lib;
using Alnovo.App.Lib.Android;
using Alnovo.App.Lib.Android.Logging;
using Alnovo.App.Lib.Android.Services;
using Alnovo.App.PCL;
using Alnovo.App.PCL.Interfaces;
using Plugin.FirebasePushNotification;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using AndroidNet = Android.Net;

namespace Alnovo.App.Prinevo.Droid
{
    // App links: https URLs on these hosts whose path matches /Home/Messaging or
    // /Documents/Documents/Documents open this activity, and AutoVerify asks Android to verify the
    // domains. Further filters accept shared PDFs and a custom Notification action. The Activity
    // attribute sets SingleInstance, so intents that arrive while the activity runs reach
    // OnNewIntent instead of creating a new instance. It also lists configuration changes,
    // including UiMode, that the activity handles itself without being recreated.
    [IntentFilter(new[] { Intent.ActionView },
            Categories = new[] { Intent.CategoryBrowsable, Intent.CategoryDefault },
            DataScheme = "https",
            DataHost = "client.portal.example",
            DataPathPatterns = new[] { @"/Home/Messaging.*", @"/Documents/Documents/Documents.*" },
            AutoVerify = true)]
    [IntentFilter(new[] { Intent.ActionView },
        Categories = new[] { Intent.CategoryBrowsable, Intent.CategoryDefault },
        DataScheme = "https",
        DataHost = "main.portal.example",
        DataPathPatterns = new[] { @"/Home/Messaging.*", @"/Documents/Documents/Documents.*" },
        AutoVerify = true)]
    [IntentFilter(new[] { Intent.ActionView },
       Categories = new[] { Intent.CategoryBrowsable, Intent.CategoryDefault },
       DataScheme = "https",
       DataHost = "hotfix.dev.example",
       DataPathPatterns = new[] { @"/Home/Messaging.*", @"/Documents/Documents/Documents.*" },
       AutoVerify = true)]
    [IntentFilter(new[] { Intent.ActionView },
        Categories = new[] { Intent.CategoryBrowsable, Intent.CategoryDefault },
        DataScheme = "https",
        DataHost = "staging8.dev.example",
        DataPathPatterns = new[] { @"/Home/Messaging.*", @"/Documents/Documents/Documents.*" },
        AutoVerify = true)]
    [IntentFilter(new[] { Intent.ActionView },
        Categories = new[] { Intent.CategoryBrowsable, Intent.CategoryDefault },
        DataScheme = "https",
        DataHost = "staging7.dev.example",
        DataPathPatterns = new[] { @"/Home/Messaging.*", @"/Documents/Documents/Documents.*" },
        AutoVerify = true)]
    [IntentFilter(new[] { Intent.ActionView },
        Categories = new[] { Intent.CategoryBrowsable, Intent.CategoryDefault },
        DataScheme = "https",
        DataHost = "development.dev.example",
        DataPathPatterns = new[] { @"/Home/Messaging.*", @"/Documents/Documents/Documents.*" },
        AutoVerify = true)]
    [IntentFilter(new[] { Intent.ActionSend },
        Categories = new[] { Intent.CategoryDefault },
        DataMimeType = "application/pdf",
        Label = "Add to Si Client Hub")]
    [IntentFilter(new[] { "Notification" }, Categories = new[] { Android.Content.Intent.CategoryDefault })]
    [Activity(Label = "Si Client Hub", Icon = "@mipmap/icon", RoundIcon = "@mipmap/icon_round", Theme = "@style/MainThemeLight",
        MainLauncher = false, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize, LaunchMode = LaunchMode.SingleInstance)]
    public class MainActivity : FormsAppCompatActivity
    {
        // Shared with MainApplication. CHANNEL_ID is both the Firebase default channel and the
        // channel of locally built notifications. NOTIFICATION_ID serves as both the PendingIntent
        // request code and the notification id, so each new notification replaces the previous
        // one.
        internal static readonly string CHANNEL_ID = "NotificationChannel";
        internal static readonly string CHANNEL_NAME = "General";
        internal static readonly int NOTIFICATION_ID = 100;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            Xamarin.Forms.Forms.Init(this, savedInstanceState);

            // Essentials and Forms must be initialised before the app is loaded, and
            // LoadApplication sets Application.Current, which the theme calls below read.
            LoadApplication(new PCL.App());
            // Biometric prompts need the activity.
            Alnovo.App.Lib.Android.DeviceInfo.InitialiseFromActivity(this);

            // Apply theme changes based on current theme
            UpdateTheme(Xamarin.Forms.Application.Current.RequestedTheme);
            // Hook into theme change events and setup listener.
            Xamarin.Forms.Application.Current.RequestedThemeChanged += (s, a) => UpdateTheme(a.RequestedTheme);

            // NOTE: handle in OnNewIntent, too.
            Logger.Instance.LogInformation("Calling FirebasePushNotificationManager.ProcessIntent in Activity.OnCreate");
            // Under SingleInstance a later intent reaches OnNewIntent rather than this method,
            // which is why that method repeats these calls.
            FirebasePushNotificationManager.ProcessIntent(this, Intent, true);
            Logger.Instance.LogInformation("Called FirebasePushNotificationManager.ProcessIntent in Activity.OnCreate");

            // Handle incoming things.
            SharedFileLoader.ProcessIntent(this.ContentResolver, Intent);
            // All three loaders get the same content resolver and intent, in the same order as in
            // OnNewIntent.
            DeepLinkLoader.ProcessIntent(this.ContentResolver, Intent);
            NotificationLoader.ProcessIntent(this.ContentResolver, Intent);

            // Android specifics outside of the app itself.
            AskNicelyAboutAndroidPermission();
        }

        // Collects only the permissions that are currently denied and asks for them in one
        // request; when camera and storage are both granted, nothing is requested. The answer
        // comes back through OnRequestPermissionsResult, which does not check the 808 request
        // code.
        private void AskNicelyAboutAndroidPermission()
        {
            bool shouldTryPermissionCameraAsk = false;
            bool shouldTryPermissionWriteAsk = false;
            
            // The checks use the application context, while the request below needs an activity
            // and takes the current one from Essentials.
            Context theApplicationContext = Android.App.Application.Context;

            var cameraPermissionResult = AndroidX.Core.Content.ContextCompat.CheckSelfPermission(theApplicationContext, Manifest.Permission.Camera);
            if (cameraPermissionResult == Permission.Denied)
            {
                shouldTryPermissionCameraAsk = true;
            }
            var writePermissionResult = AndroidX.Core.Content.ContextCompat.CheckSelfPermission(theApplicationContext, Manifest.Permission.WriteExternalStorage);
            if (writePermissionResult == Permission.Denied)
            {
                shouldTryPermissionWriteAsk = true;
            }
            List<String> permissionsRequired = new List<string>();
            if (shouldTryPermissionCameraAsk)
            {
                permissionsRequired.Add(Manifest.Permission.Camera);
            }
            if (shouldTryPermissionWriteAsk)
            {
                permissionsRequired.Add(Manifest.Permission.WriteExternalStorage);
            }
            if (permissionsRequired.Count > 0)
            {
                AndroidX.Core.App.ActivityCompat.RequestPermissions(Xamarin.Essentials.Platform.CurrentActivity, permissionsRequired.ToArray(), 808);
            }
        }

        // Runs when the single instance is already alive. It repeats the intent handling of
        // OnCreate without re-initialising anything, and it uses the intent parameter because the
        // activity's Intent property still holds the launch intent.
        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);

            Logger.Instance.LogInformation("Calling FirebasePushNotificationManager.ProcessIntent in Activity.OnNewIntent");
            FirebasePushNotificationManager.ProcessIntent(this, intent, true);
            Logger.Instance.LogInformation("Called FirebasePushNotificationManager.ProcessIntent in Activity.OnNewIntent");
            
            SharedFileLoader.ProcessIntent(this.ContentResolver, intent);
            DeepLinkLoader.ProcessIntent(this.ContentResolver, intent);
            NotificationLoader.ProcessIntent(this.ContentResolver, intent);
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            // Forwards the result so that permission requests made through Xamarin.Essentials
            // complete, then lets the base activity handle it.
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Android.Content.Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            
            // Request code 1 is the save flow: the ISaveDownloadSomewhere service holds the
            // pending file content, and data.Data is the destination document the user picked.
            // Nothing is written when the result is not Ok, the service is missing or no document
            // was returned.
            if (requestCode == 1)
            {
                if (resultCode == Result.Ok)
                {
                    ISaveDownloadSomewhere saveDownloadService = DependencyService.Get<ISaveDownloadSomewhere>();
                    if (saveDownloadService != null && data.Data != null)
                    {
                        string fileData = saveDownloadService.TheFileDataString;
                        byte[] rawData = null;
                        if (!saveDownloadService.TheFileDataIsBase64)
                        {
                            // Data that is not base64 is URL-decoded and then saved as UTF-8. For
                            // example, "caf%C3%A9" becomes the five bytes of "café".
                            fileData = WebUtility.UrlDecode(fileData);
                            rawData = System.Text.Encoding.UTF8.GetBytes(fileData);
                        }
                        else
                        {
                            // Base64 content is decoded as it stands; for example "aGk=" yields
                            // the two bytes of "hi".
                            rawData = System.Convert.FromBase64String(fileData);
                        }
                        AndroidNet.Uri fileUri = data.Data;
                        // Disposing the stream at the end of the using block closes the
                        // destination document.
                        using (System.IO.Stream ostream = ContentResolver.OpenOutputStream(fileUri))
                        {
                            ostream.Write(new ReadOnlySpan<byte>(rawData));
                        }
                        // reset the store directly - just about enough security for now.
                        saveDownloadService.TheFileDataString = System.String.Empty;
                    }
                }
            }
            else if (requestCode == HybridWebViewRenderer.FILE_BROWSE_REQUEST_CODE)
            {
                // The renderer keeps the waiting file-chooser callback in a static field. When
                // that field is already cleared there is nothing to answer, so the result is only
                // logged.
                if (HybridWebViewRenderer._filePathCallbackForImagePicker != null)
                {
                    HandleBrowsingForACameraImage(resultCode, data);
                }
                else
                {
                    Console.WriteLine("Image ref gone astray!");
                }
            }
        }

        // Answers the web view's file chooser. On an Ok result the URI comes from data.Data first,
        // then from the URI the renderer set for camera output, then from data.DataString. A
        // result other than Ok, a blank DataString or any exception sends null. The static
        // callback is cleared at the end on every path, so each chooser request is answered at
        // most once.
        private void HandleBrowsingForACameraImage(
            [GeneratedEnum] Result resultCode, Android.Content.Intent data)
        {
            try
            {
                if (resultCode == Result.Ok)
                {
                    AndroidNet.Uri[] results = null;
                    // Specific to the camera (we can't preloading options just for the camera!
                    UpdatePhotoLibraries();
                    // We now need to know what the image was!
                    if (data != null)
                    {
                        var imageUri = data.Data;
                        if (imageUri != null)
                        {
                            // Was this an image capture?
                            results = new[] { imageUri };
                            HybridWebViewRenderer._filePathCallbackForImagePicker.OnReceiveValue(results);
                        }
                        else
                        {
                            if (HybridWebViewRenderer._filePathUriForImagePicker != null)
                            {
                                results = new[] { HybridWebViewRenderer._filePathUriForImagePicker };
                                HybridWebViewRenderer._filePathCallbackForImagePicker.OnReceiveValue(results);
                            }
                            else
                            {
                                var dataString = data.DataString;

                                if (dataString != null && !string.IsNullOrWhiteSpace(dataString))
                                {
                                    results = new[] { Android.Net.Uri.Parse(dataString) };
                                    HybridWebViewRenderer._filePathCallbackForImagePicker.OnReceiveValue(results);
                                }
                                else
                                {
                                    HybridWebViewRenderer._filePathCallbackForImagePicker.OnReceiveValue(null);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Here because we're using the camera and have a specific URI in mind for the return.
                        if (HybridWebViewRenderer._filePathUriForImagePicker != null)
                        {
                            results = new[] { HybridWebViewRenderer._filePathUriForImagePicker };
                            HybridWebViewRenderer._filePathCallbackForImagePicker.OnReceiveValue(results);
                        }
                    }
                }
                else
                {
                    HybridWebViewRenderer._filePathCallbackForImagePicker.OnReceiveValue(null);
                }
            }
            catch
            {
                HybridWebViewRenderer._filePathCallbackForImagePicker.OnReceiveValue(null);
            }

            HybridWebViewRenderer._filePathCallbackForImagePicker = null;
        }

        // Broadcasts a media-scanner request for the URI the renderer prepared for camera output,
        // so a captured file can show up in gallery apps. HandleBrowsingForACameraImage calls it
        // on every Ok result, before the returned data is inspected.
        private void UpdatePhotoLibraries()
        {
            Android.Content.Intent mediaScanIntent = new Android.Content.Intent("android.intent.action.MEDIA_SCANNER_SCAN_FILE");
            mediaScanIntent.SetData(HybridWebViewRenderer._filePathUriForImagePicker);
            this.SendBroadcast(mediaScanIntent);
        }

        // Dark switches to MainThemeDark with a black status bar. Light and Unspecified both get
        // MainThemeLight, with the colorPrimaryDark resource as the status bar colour. Called once
        // from OnCreate and again on every RequestedThemeChanged event.
        private void UpdateTheme(OSAppTheme requestedTheme)
        {
            if (requestedTheme == OSAppTheme.Dark)
            {
                SetTheme(Resource.Style.MainThemeDark);
                SetStatusBarColor(Android.Graphics.Color.Black);
            }
            else
            {
                SetTheme(Resource.Style.MainThemeLight);
                SetStatusBarColor(new Android.Graphics.Color(
                    AndroidX.Core.Content.ContextCompat.GetColor(this, Resource.Color.colorPrimaryDark)));
            }
        }
    }

    /// <summary>
    /// Android creates this object before any activity, through the JNI constructor below, which
    /// records the application context and the Java handle in DeviceInfo before OnCreate runs.
    /// </summary>
    [Application(Debuggable = false)]
    public class MainApplication : Android.App.Application, Android.App.Application.IActivityLifecycleCallbacks
    {
        public MainApplication(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer)
        {
            Alnovo.App.Lib.Android.DeviceInfo.InitialiseFromContext(Android.App.Application.Context);
            Alnovo.App.Lib.Android.DeviceInfo.StoreJavaReference(handle, transfer);
        }

        public override void OnCreate()
        {
            base.OnCreate();
            // The application registers itself for activity lifecycle callbacks; every callback
            // body below is empty, and OnTerminate unregisters it.
            RegisterActivityLifecycleCallbacks(this);

            // Push notifications specifics
            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.O)
            {
                //Change for custom channel name and notification sound
                FirebasePushNotificationManager.DefaultNotificationChannelId = MainActivity.CHANNEL_ID;
                // Notification channels exist only from Android 8.0 (API level 26), so the
                // plugin's default channel is set only on those versions, using MainActivity's
                // constants.
                FirebasePushNotificationManager.DefaultNotificationChannelName = MainActivity.CHANNEL_NAME;
            }
            bool shouldForceTokenReset = false;
            Logger.Instance.LogInformation($"Calling FirebasePushNotificationManager.Initialize with {shouldForceTokenReset} reset token");
            // Passes the logged flag as the token-reset argument; it is false, so Initialize is
            // not asked to force a token reset.
            FirebasePushNotificationManager.Initialize(this, shouldForceTokenReset, true, true);
            Logger.Instance.LogInformation($"Called FirebasePushNotificationManager.Initialize with {shouldForceTokenReset} reset token");
            
            //Handle notification when app is closed here
            CrossFirebasePushNotification.Current.OnNotificationReceived += (s, e) =>
            {
                // Only payloads with an ApplicationUrl key produce a notification, and a null Data
                // dictionary skips it too. The URL becomes the data of a view intent aimed at
                // MainActivity, so tapping the notification delivers it to that activity's intent
                // handling. ClearTop removes any activities stacked above MainActivity.
                if (e.Data?.Keys.Contains("ApplicationUrl") == true)
                {
                    // There's something to use.
                    var sentUri = Android.Net.Uri.Parse(e.Data["ApplicationUrl"].ToString());
                    Intent supplementIntent = new Android.Content.Intent(Intent.ActionView, sentUri, this, typeof(MainActivity));
                    supplementIntent.AddFlags(ActivityFlags.ClearTop);
                    // Also pass additional items through Extras.
                    string contentTitle = "title";
                    string contentText = "body";
                    // Every payload entry is copied into the intent extras as a string, and title
                    // and body also fill the notification text; a missing key leaves the literal
                    // default. For example, a payload with only ApplicationUrl and title "New
                    // message" shows the title "New message" and the text "body", and carries both
                    // keys as extras.
                    foreach (string thisItem in e.Data.Keys)
                    {
                        if (thisItem == "title")
                        {
                            contentTitle = e.Data[thisItem].ToString();
                        }
                        if (thisItem == "body")
                        {
                            contentText = e.Data[thisItem].ToString();
                        }
                        supplementIntent.PutExtra(thisItem, e.Data[thisItem].ToString());
                    }

                    // OneShot lets the pending intent be sent only once.
                    PendingIntent resultPendingIntent = PendingIntent.GetActivity(
                                                                   this,
                                                                   MainActivity.NOTIFICATION_ID, // Really any unique number
                                                                   supplementIntent,
                                                                   PendingIntentFlags.OneShot);
                    var notificationBuilder = new NotificationCompat.Builder(this, MainActivity.CHANNEL_ID)
                    .SetSmallIcon(Resource.Drawable.tabicon_PolicyDocuments)
                    .SetContentTitle(contentTitle)
                    .SetContentText(contentText)
                    .SetAutoCancel(true)
                    .SetContentIntent(resultPendingIntent);
                    NotificationManagerCompat notificationManager = NotificationManagerCompat.From(this);
                    // Because NOTIFICATION_ID is reused, this replaces any notification the
                    // handler posted earlier instead of adding another.
                    notificationManager.Notify(MainActivity.NOTIFICATION_ID, notificationBuilder.Build());
                }
            };
            
            //Handle notification when app is in background
            CrossFirebasePushNotification.Current.OnNotificationOpened += (s, e) =>
            {
            };
        }

        public override void OnTerminate()
        {
            base.OnTerminate();
            UnregisterActivityLifecycleCallbacks(this);
        }

        /// <summary>
        /// The remaining lifecycle methods are required by IActivityLifecycleCallbacks and do
        /// nothing.
        /// </summary>
        public void OnActivityCreated(Activity activity, Bundle savedInstanceState)
        {
        }

        public void OnActivityDestroyed(Activity activity)
        {
        }

        public void OnActivityPaused(Activity activity)
        {
        }

        public void OnActivityResumed(Activity activity)
        {
        }

        public void OnActivitySaveInstanceState(Activity activity, Bundle outState)
        {
        }

        public void OnActivityStarted(Activity activity)
        {
        }

        public void OnActivityStopped(Activity activity)
        {
        }
    }
}
