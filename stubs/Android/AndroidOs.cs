// Stand-in for the Android operating system that the app runs on: the main thread (looper), the
// activity manager, the device's storage folder, its sensors, posted notifications, permission
// state (kept in its storage), lines the screen shows once (addresses opened outside the app,
// permission dialogs, what a page was handed) and resources read from the app's Resources/ folder.
// stubs/Device (the phone) starts it and reads what it shows.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Android.Content;

namespace Android.App
{
    /// <summary>The main thread: one queue, run in order, with the synchronization context that
    /// await returns to. It counts pending async void operations so the phone can tell when the
    /// app has settled.</summary>
    public sealed class MainLooper : SynchronizationContext
    {
        readonly BlockingCollection<(Action action, bool quiet)> queue = new BlockingCollection<(Action, bool)>();
        int busy, operations;
        public Thread Thread { get; }
        public event Action AfterEach;

        public MainLooper()
        {
            Thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            Thread.Start();
        }

        void Loop()
        {
            SetSynchronizationContext(this);
            foreach (var (action, quiet) in queue.GetConsumingEnumerable())
            {
                try { action(); AfterEach?.Invoke(); }
                catch (Exception e) { Console.Error.WriteLine("E/AndroidRuntime: " + e); }
                finally { if (!quiet) Interlocked.Decrement(ref busy); }
            }
        }

        public bool IsMainThread => Thread.CurrentThread == Thread;
        public bool IsIdle => Volatile.Read(ref busy) == 0 && Volatile.Read(ref operations) == 0;
        public bool QueueEmpty => Volatile.Read(ref busy) == 0;

        public void Enqueue(Action action, bool quiet = false)
        {
            if (!quiet) Interlocked.Increment(ref busy);
            queue.Add((action, quiet));
        }

        public void Run(Action action)
        {
            if (IsMainThread) { action(); return; }
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Enqueue(() => { try { action(); } catch (Exception e) { error = e; } finally { done.Set(); } });
                done.Wait();
            }
            if (error != null) throw new AggregateException(error);
        }

        public override void Post(SendOrPostCallback d, object state) => Enqueue(() => d(state));
        public override void Send(SendOrPostCallback d, object state) => Run(() => d(state));
        public override void OperationStarted() => Interlocked.Increment(ref operations);
        public override void OperationCompleted() => Interlocked.Decrement(ref operations);
        public override SynchronizationContext CreateCopy() => this;
    }

    /// <summary>What an activity asked another app to do and is waiting for (a picker, camera,
    /// document save).</summary>
    public class PendingResult
    {
        public Activity Activity;
        public int RequestCode;
        public Intent Intent;
    }

    public class PostedNotification
    {
        public int Id;
        public string Title, Text;
        public PendingIntent ContentIntent;
    }

    /// <summary>The operating system's state, one phone per process.</summary>
    public static class AndroidOs
    {
        public static MainLooper Looper { get; private set; }
        public static string DataDir { get; private set; }
        public static Assembly AppAssembly { get; private set; }
        public static string PackageName { get; private set; }
        public static HashSet<string> Features { get; } = new HashSet<string>();
        public static HashSet<string> DeclaredPermissions { get; } = new HashSet<string>();
        public static HashSet<string> GrantedPermissions { get; } = new HashSet<string>();
        /// <summary>Granted permissions are kept in the device's storage.</summary>
        public static string GrantsFile => Path.Combine(DataDir, "permissions_granted");
        public static List<Activity> Activities { get; } = new List<Activity>();
        public static Activity Current => Activities.LastOrDefault();
        public static PendingResult PendingResult { get; set; }
        public static List<PostedNotification> Notifications { get; } = new List<PostedNotification>();
        /// <summary>Lines the screen shows once: addresses opened outside the app, permission
        /// dialogs, what a page was handed.</summary>
        public static List<string> Shown { get; } = new List<string>();
        public static List<Intent> Broadcasts { get; } = new List<Intent>();
        public static List<string> Log { get; } = new List<string>();
        public static Xamarin.Forms.OSAppTheme Theme { get; set; } = Xamarin.Forms.OSAppTheme.Light;
        /// <summary>The biometric prompt on screen, answered by a finger or a face.</summary>
        public static AndroidX.Biometric.BiometricPrompt PendingPrompt { get; set; }

        public static void Boot(Assembly appAssembly, string dataDir, IEnumerable<string> features)
        {
            AppAssembly = appAssembly;
            DataDir = Path.GetFullPath(dataDir);
            Directory.CreateDirectory(DataDir);
            Features.Clear(); Features.UnionWith(features);
            Activities.Clear(); Notifications.Clear(); Broadcasts.Clear();
            lock (Shown) Shown.Clear();
            lock (Log) Log.Clear();
            PendingResult = null; PendingPrompt = null;
            Theme = Xamarin.Forms.OSAppTheme.Light;
            var manifest = ReadResource("Properties/AndroidManifest.xml");
            XNamespace android = "http://schemas.android.com/apk/res/android";
            PackageName = (string)manifest.Root.Attribute("package");
            DeclaredPermissions.Clear(); GrantedPermissions.Clear();
            DeclaredPermissions.UnionWith(manifest.Root.Elements("uses-permission").Select(e => (string)e.Attribute(android + "name")));
            if (File.Exists(GrantsFile)) GrantedPermissions.UnionWith(File.ReadAllLines(GrantsFile));
            Plugin.FirebasePushNotification.CrossFirebasePushNotification.Reset();
            Looper = new MainLooper();
        }

        public static void Show(string line)
        {
            lock (Shown) Shown.Add(line);
        }

        /// <summary>A file of the app's own project (its manifest or Resources/), as packaged.</summary>
        public static XDocument ReadResource(string path)
        {
            var name = AppAssembly.GetManifestResourceNames().FirstOrDefault(n => n.Replace('\\', '/').EndsWith(path, StringComparison.OrdinalIgnoreCase));
            if (name == null) throw new Android.Content.Res.Resources.NotFoundException(path);
            using (var stream = AppAssembly.GetManifestResourceStream(name)) return XDocument.Load(stream);
        }

        /// <summary>The name of a resource id in the app's generated Resource class.</summary>
        public static string ResourceName(string kind, int id)
        {
            var type = AppAssembly.GetTypes().FirstOrDefault(t => t.Name == kind && t.DeclaringType?.Name == "Resource");
            var field = type?.GetFields().FirstOrDefault(f => f.IsLiteral && (int)f.GetRawConstantValue() == id);
            if (field == null) throw new Android.Content.Res.Resources.NotFoundException($"{kind} 0x{id:x8}");
            return field.Name;
        }

        /// <summary>A content:// address names a file of the device's storage by its path.</summary>
        public static string PathOf(Net.Uri uri)
        {
            var u = new System.Uri(uri.ToString());
            if (u.Scheme == "file") return u.LocalPath;
            return Path.Combine(DataDir, Uri.UnescapeDataString(u.AbsolutePath.TrimStart('/')));
        }

        public static Type ActivityType(Intent intent)
        {
            if (intent.Component != null) return intent.Component;
            // Implicit intents go to the app's activity whose filter accepts them.
            return AppAssembly.GetTypes().FirstOrDefault(t => typeof(Activity).IsAssignableFrom(t) &&
                t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Accepts(intent)));
        }

        /// <summary>Starts an activity as the activity manager does: a running single-instance
        /// activity (or one asked for with ClearTop) gets the intent in OnNewIntent.</summary>
        public static void StartActivity(Intent intent, Activity caller, int? requestCode = null)
        {
            Looper.Enqueue(() =>
            {
                var type = ActivityType(intent);
                if (type == null || !typeof(Activity).IsAssignableFrom(type))
                {
                    if (requestCode != null) PendingResult = new PendingResult { Activity = caller, RequestCode = requestCode.Value, Intent = intent };
                    else Log.Add("No activity found to handle " + intent);
                    return;
                }
                var attribute = type.GetCustomAttribute<ActivityAttribute>();
                var existing = Activities.FirstOrDefault(a => a.GetType() == type);
                var previous = Current;
                if (existing != null && (attribute?.LaunchMode == Content.PM.LaunchMode.SingleInstance || (intent.Flags & ActivityFlags.ClearTop) != 0))
                {
                    if (existing == previous) existing.PerformPause();
                    foreach (var above in Activities.SkipWhile(a => a != existing).Skip(1).ToList()) above.PerformDestroy();
                    existing.PerformNewIntent(intent);
                    existing.PerformResume();
                    return;
                }
                previous?.PerformPause();
                var activity = (Activity)Activator.CreateInstance(type);
                activity.Intent = intent;
                Activities.Add(activity);
                activity.PerformCreate();
                if (previous != null && previous.GetType().GetCustomAttribute<ActivityAttribute>()?.NoHistory == true) previous.PerformDestroy();
                else previous?.PerformStop();
            });
        }

        /// <summary>Answers the activity waiting for a result.</summary>
        public static void DeliverResult(Result result, Intent data)
        {
            var pending = PendingResult;
            PendingResult = null;
            if (pending?.Activity != null) pending.Activity.PerformActivityResult(pending.RequestCode, result, data);
        }
    }
}
