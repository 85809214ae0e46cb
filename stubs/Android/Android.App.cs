// Stand-in for Android's Android.App and Android.Content namespaces: the members the project calls,
// run by AndroidOs (activity lifecycle, intents, content resolver over the device's storage folder).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public Context() { }
        public Context(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { }
        public virtual string PackageName => AndroidOs.PackageName;
        public ContentResolver ContentResolver { get; } = new ContentResolver();
        public Res.Resources Resources { get; } = new Res.Resources();
        public virtual PackageManager PackageManager { get; } = new PackageManager();
        public Java.IO.File GetExternalFilesDir(string type) =>
            new Java.IO.File(Path.Combine(AndroidOs.DataDir, "sdcard", "Android", "data", PackageName, "files", type ?? ""));
        public virtual void StartActivity(Intent intent) => AndroidOs.StartActivity(intent, this as Activity);
        /// <summary>
        /// Here the intent is only added to a list; Android would deliver it to matching broadcast
        /// receivers.
        /// </summary>
        public void SendBroadcast(Intent intent) => AndroidOs.Broadcasts.Add(intent);
    }

    public class ContextWrapper : Context
    {
        public ContextWrapper() { }
        public ContextWrapper(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { }
    }

    /// <summary>content:// addresses open the device's storage files they name.</summary>
    public class ContentResolver
    {
        /// <summary>
        /// Here the Uri becomes a path through AndroidOs.PathOf and the file is opened directly;
        /// Android would go through the content provider that owns the Uri.
        /// </summary>
        public Stream OpenInputStream(Net.Uri uri) => File.OpenRead(AndroidOs.PathOf(uri));
        public Stream OpenOutputStream(Net.Uri uri)
        {
            var path = AndroidOs.PathOf(uri);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return File.Create(path);
        }
    }

    [Flags]
    public enum ActivityFlags { ClearTop = 0x4000000, NewTask = 0x10000000 }

    public class Intent : Java.Lang.Object, IParcelable
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionCreateDocument = "android.intent.action.CREATE_DOCUMENT";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string ActionGetContent = "android.intent.action.GET_CONTENT";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";
        public const string CategoryOpenable = "android.intent.category.OPENABLE";
        public const string ExtraTitle = "android.intent.extra.TITLE";
        public const string ExtraStream = "android.intent.extra.STREAM";
        public const string ExtraIntent = "android.intent.extra.INTENT";

        public Intent() { }
        public Intent(string action) { Action = action; }
        public Intent(string action, Net.Uri uri) { Action = action; Data = uri; }
        public Intent(Context context, Type type) { Component = type; }
        public Intent(string action, Net.Uri uri, Context context, Type type) { Action = action; Data = uri; Component = type; }

        public string Action { get; set; }
        public Net.Uri Data { get; private set; }
        public string DataString => Data?.ToString();
        public string Type { get; private set; }
        public Type Component { get; }
        public ActivityFlags Flags { get; private set; }
        public List<string> Categories { get; } = new List<string>();
        public Bundle Extras { get; private set; }

        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
        public Intent AddCategory(string category) { Categories.Add(category); return this; }
        /// <summary>
        /// SetType leaves Data as it was and SetData leaves Type as it was, unlike Android, where
        /// setType clears the data and setData clears the type.
        /// </summary>
        public Intent SetType(string type) { Type = type; return this; }
        public Intent SetData(Net.Uri uri) { Data = uri; return this; }
        Intent Put(string key, object value) { (Extras ?? (Extras = new Bundle())).Values[key] = value; return this; }
        public Intent PutExtra(string key, string value) => Put(key, value);
        public Intent PutExtra(string key, IParcelable value) => Put(key, value);
        public Intent PutExtra(string key, IParcelable[] value) => Put(key, value);
        public string GetStringExtra(string key) => Extras?.GetString(key);
        public IParcelable GetParcelableExtra(string key) => Extras?.Get(key) as IParcelable;
        public static Intent CreateChooser(Intent target, string title) => new Intent(ActionChooser).Put(ExtraIntent, target).Put(ExtraTitle, title);
        public override string ToString() => $"Intent {{ act={Action} dat={Data} typ={Type} cmp={Component?.Name} }}";
    }
}

namespace Android.Content.Res
{
    public class Resources
    {
        public DisplayMetrics DisplayMetrics { get; } = new DisplayMetrics();

        public class NotFoundException : Exception
        {
            public NotFoundException(string what) : base("Resource not found: " + what) { }
        }
    }

    public class DisplayMetrics
    {
        /// <summary>
        /// This is a fixed density; on Android it comes from the device's screen.
        /// </summary>
        public float Density { get; set; } = 2.625f;
    }
}

namespace Android.Content.PM
{
    public enum Permission { Granted = 0, Denied = -1 }

    [Flags]
    public enum ConfigChanges { Orientation = 0x80, ScreenLayout = 0x100, UiMode = 0x200, ScreenSize = 0x400, SmallestScreenSize = 0x800 }

    public enum LaunchMode { Multiple = 0, SingleTop = 1, SingleTask = 2, SingleInstance = 3 }

    public class PackageManager
    {
        public const string FeatureFingerprint = "android.hardware.fingerprint";
        public const string FeatureFace = "android.hardware.biometrics.face";
        public bool HasSystemFeature(string feature) => AndroidOs.Features.Contains(feature);
    }
}

namespace Android.App
{
    public enum Result { Canceled = 0, Ok = -1 }

    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string RoundIcon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public bool NoHistory { get; set; }
        public bool Exported { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public LaunchMode LaunchMode { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ApplicationAttribute : Attribute
    {
        public bool Debuggable { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }
        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string DataScheme { get; set; }
        public string DataHost { get; set; }
        public string[] DataPathPatterns { get; set; }
        public string DataMimeType { get; set; }
        public string Label { get; set; }
        public bool AutoVerify { get; set; }

        /// <summary>Action, then scheme, host, path pattern and MIME type where the filter names them.</summary>
        public bool Accepts(Intent intent)
        {
            // The categories an intent carries are never checked here; Android requires each of
            // them to be listed in the filter.
            if (!Actions.Contains(intent.Action)) return false;
            if (DataMimeType != null && DataMimeType != intent.Type) return false;
            if (DataScheme == null) return true;
            if (intent.Data == null) return false;
            var uri = new System.Uri(intent.Data.ToString());
            return uri.Scheme == DataScheme && (DataHost == null || uri.Host == DataHost) &&
                (DataPathPatterns == null || DataPathPatterns.Any(p => System.Text.RegularExpressions.Regex.IsMatch(uri.AbsolutePath, "^" + p + "$")));
        }
    }

    public class Activity : ContextWrapper
    {
        public Intent Intent { get; set; }
        public int ThemeId { get; private set; }
        /// <summary>The layout or view shown by SetContentView.</summary>
        public string ContentLayout { get; private set; }
        public bool IsFinished { get; private set; }
        public bool IsResumed { get; private set; }
        public bool IsStopped { get; private set; }

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnStop() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnNewIntent(Intent intent) { }
        protected virtual void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data) { }
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults) { }
        public virtual void OnBackPressed() => Finish();

        public void SetContentView(int layoutResId)
        {
            var name = AndroidOs.ResourceName("Layout", layoutResId);
            AndroidOs.ReadResource("Resources/layout/" + name + ".xml");
            ContentLayout = name;
        }

        public void SetTheme(int resId)
        {
            AndroidOs.ResourceName("Style", resId);
            ThemeId = resId;
        }

        public void StartActivityForResult(Intent intent, int requestCode) => AndroidOs.StartActivity(intent, this, requestCode);

        public void Finish()
        {
            AndroidOs.Looper.Enqueue(() =>
            {
                if (IsFinished) return;
                bool wasTop = AndroidOs.Current == this;
                PerformDestroy();
                if (wasTop) AndroidOs.Current?.PerformResume();
            });
        }

        // Driven by AndroidOs, as the activity manager drives an app's activities.
        public void PerformCreate() { OnCreate(null); OnStart(); OnResume(); IsResumed = true; }
        public void PerformPause() { if (IsResumed) { OnPause(); IsResumed = false; } }
        public void PerformStop() { PerformPause(); if (!IsStopped) { OnStop(); IsStopped = true; } }
        /// <summary>
        /// Coming back from stopped calls only OnStart, whereas Android calls OnRestart before it;
        /// this stub has no OnRestart.
        /// </summary>
        public void PerformResume() { if (IsStopped) { OnStart(); IsStopped = false; } if (!IsResumed) { OnResume(); IsResumed = true; } }
        public void PerformNewIntent(Intent intent) => OnNewIntent(intent);
        public void PerformActivityResult(int requestCode, Result result, Intent data) => OnActivityResult(requestCode, result, data);
        public void PerformDestroy()
        {
            PerformStop();
            OnDestroy();
            IsFinished = true;
            AndroidOs.Activities.Remove(this);
        }
        public void PerformBack() => OnBackPressed();
        public void PerformPermissionsResult(int code, string[] permissions, Permission[] results) => OnRequestPermissionsResult(code, permissions, results);
    }

    public class Application : ContextWrapper
    {
        static Context context;
        /// <summary>The application's context; the runtime has it before the Application class is made.</summary>
        public static Context Context => context ?? (context = new Context());

        public Application() { }
        public Application(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { }
        public virtual void OnCreate() { }
        public virtual void OnTerminate() { }

        /// <summary>
        /// Callbacks are stored but no lifecycle step here ever calls them, while Android reports
        /// each step to them.
        /// </summary>
        readonly List<IActivityLifecycleCallbacks> callbacks = new List<IActivityLifecycleCallbacks>();
        public void RegisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback) => callbacks.Add(callback);
        public void UnregisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback) => callbacks.Remove(callback);

        public interface IActivityLifecycleCallbacks
        {
            void OnActivityCreated(Activity activity, Bundle savedInstanceState);
            void OnActivityDestroyed(Activity activity);
            void OnActivityPaused(Activity activity);
            void OnActivityResumed(Activity activity);
            void OnActivitySaveInstanceState(Activity activity, Bundle outState);
            void OnActivityStarted(Activity activity);
            void OnActivityStopped(Activity activity);
        }
    }

    [Flags]
    public enum PendingIntentFlags { OneShot = 0x40000000, Immutable = 0x4000000, UpdateCurrent = 0x8000000 }

    public class PendingIntent : Java.Lang.Object
    {
        public Intent Intent { get; private set; }
        public PendingIntentFlags Flags { get; private set; }
        bool used;
        /// <summary>
        /// The request code and context are ignored and each call returns a new object, so
        /// UpdateCurrent changes nothing; Android would match an equal existing PendingIntent.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) =>
            new PendingIntent { Intent = intent, Flags = flags };

        public void Send()
        {
            // Android throws PendingIntent.CanceledException here, not InvalidOperationException.
            if (used && (Flags & PendingIntentFlags.OneShot) != 0) throw new InvalidOperationException("PendingIntent canceled");
            used = true;
            AndroidOs.StartActivity(Intent, null);
        }
    }
}
