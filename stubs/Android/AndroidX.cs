// Stand-in for the AndroidX libraries the project calls: AppCompat/Fragment activities,
// ContextCompat, ActivityCompat (permission requests answered from the app's manifest),
// FileProvider, notifications (posted to the device's shade) and the biometric prompt (answered by
// the phone's fingerprint or face sensor).
using System;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Java.Util.Concurrent;

namespace AndroidX.Fragment.App
{
    public class FragmentActivity : Activity { }
}

namespace AndroidX.AppCompat.App
{
    public class AppCompatActivity : Fragment.App.FragmentActivity { }
}

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        public static Permission CheckSelfPermission(Context context, string permission) =>
            AndroidOs.GrantedPermissions.Contains(permission) ? Permission.Granted : Permission.Denied;

        /// <summary>The colour's value from the app's Resources/values/colors.xml.</summary>
        public static int GetColor(Context context, int id)
        {
            var name = AndroidOs.ResourceName("Color", id);
            var value = AndroidOs.ReadResource("Resources/values/colors.xml").Root.Elements("color").First(e => (string)e.Attribute("name") == name).Value.Trim().TrimStart('#');
            // Only the #RRGGBB and #AARRGGBB forms are read. Android also accepts #RGB and #ARGB,
            // which this stub does not expand.
            if (value.Length == 6) value = "FF" + value;
            return unchecked((int)Convert.ToUInt32(value, 16));
        }

        public static IExecutor GetMainExecutor(Context context) => new MainExecutor();

        class MainExecutor : IExecutor
        {
            public void Execute(Java.Lang.IRunnable command) => AndroidOs.Looper.Enqueue(command.Run);
        }
    }

    /// <summary>
    /// The address is the file's path under the device's storage folder, with the file-paths
    /// configuration ignored. AndroidX's FileProvider maps paths through that configuration and
    /// throws for a file outside its roots.
    /// </summary>
    public static class FileProvider
    {
        /// <summary>A content:// address for a file of the device's storage.</summary>
        public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file) =>
            Android.Net.Uri.Parse("content://" + authority + "/" + file.AbsolutePath.Substring(AndroidOs.DataDir.Length).TrimStart('/'));
    }
}

namespace AndroidX.Core.App
{
    public static class ActivityCompat
    {
        /// <summary>The system dialog: the user allows what the manifest declares, which is kept;
        /// the answer comes back later.</summary>
        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
        {
            var granted = permissions.Where(AndroidOs.DeclaredPermissions.Contains).ToList();
            var results = permissions.Select(p => granted.Contains(p) ? Permission.Granted : Permission.Denied).ToArray();
            var denied = permissions.Except(granted).ToList();
            var dialog = "permissions asked:";
            if (granted.Count > 0) dialog += " " + string.Join(" ", granted) + " (granted)";
            if (denied.Count > 0) dialog += " " + string.Join(" ", denied) + " (denied)";
            AndroidOs.Show(dialog);
            AndroidOs.GrantedPermissions.UnionWith(granted);
            System.IO.File.WriteAllLines(AndroidOs.GrantsFile, AndroidOs.GrantedPermissions);
            AndroidOs.Looper.Enqueue(() => activity.PerformPermissionsResult(requestCode, permissions, results));
        }
    }

    public class NotificationCompat
    {
        public class Builder
        {
            readonly PostedNotification notification = new PostedNotification();
            public Builder(Context context, string channelId) { }
            public Builder SetSmallIcon(int icon) { AndroidOs.ResourceName("Drawable", icon); return this; }
            public Builder SetContentTitle(string title) { notification.Title = title; return this; }
            public Builder SetContentText(string text) { notification.Text = text; return this; }
            /// <summary>
            /// The flag is ignored in this stub. In AndroidX, it removes the notification when it
            /// is tapped.
            /// </summary>
            public Builder SetAutoCancel(bool autoCancel) => this;
            public Builder SetContentIntent(PendingIntent intent) { notification.ContentIntent = intent; return this; }
            public PostedNotification Build() => notification;
        }
    }

    public class NotificationManagerCompat
    {
        public static NotificationManagerCompat From(Context context) => new NotificationManagerCompat();

        public void Notify(int id, PostedNotification notification)
        {
            notification.Id = id;
            AndroidOs.Notifications.RemoveAll(n => n.Id == id);
            AndroidOs.Notifications.Add(notification);
        }
    }
}

namespace AndroidX.Biometric
{
    /// <summary>The system's biometric dialog; the phone's sensor answers it.</summary>
    public class BiometricPrompt : Java.Lang.Object
    {
        public const int ErrorUserCanceled = 10;
        public const int ErrorLockout = 7;

        readonly IExecutor executor;
        readonly AuthenticationCallback callback;

        public BiometricPrompt(Fragment.App.FragmentActivity activity, IExecutor executor, AuthenticationCallback callback)
        {
            this.executor = executor;
            this.callback = callback;
        }

        public PromptInfo Info { get; private set; }

        public void Authenticate(PromptInfo info)
        {
            Info = info;
            AndroidOs.PendingPrompt = this;
        }

        /// <summary>A sensor's reading: a match, or a failure that ends the prompt.</summary>
        public void Answer(bool recognised, string sensor)
        {
            AndroidOs.PendingPrompt = null;
            // A reading that is not recognised ends the prompt with ErrorLockout here. AndroidX's
            // prompt calls OnAuthenticationFailed on a mismatch and keeps waiting.
            executor.Execute(new Runnable(recognised
                ? (Action)(() => callback.OnAuthenticationSucceeded(new AuthenticationResult(sensor)))
                : () => callback.OnAuthenticationError(ErrorLockout, new Java.Lang.String("Not recognised"))));
        }

        public void Cancel()
        {
            AndroidOs.PendingPrompt = null;
            executor.Execute(new Runnable(() => callback.OnAuthenticationError(ErrorUserCanceled, new Java.Lang.String("Cancelled"))));
        }

        class Runnable : Java.Lang.Object, Java.Lang.IRunnable
        {
            readonly Action action;
            public Runnable(Action action) { this.action = action; }
            public void Run() => action();
        }

        public abstract class AuthenticationCallback : Java.Lang.Object
        {
            public virtual void OnAuthenticationSucceeded(AuthenticationResult result) { }
            public virtual void OnAuthenticationError(int errorCode, Java.Lang.ICharSequence errString) { }
        }

        public class AuthenticationResult : Java.Lang.Object
        {
            public AuthenticationResult(string sensor) { Sensor = sensor; }
            public string Sensor { get; }
        }

        public class PromptInfo : Java.Lang.Object
        {
            public string Title { get; private set; }
            public string NegativeButtonText { get; private set; }

            public class Builder
            {
                readonly PromptInfo info = new PromptInfo();
                public Builder SetTitle(string title) { info.Title = title; return this; }
                public Builder SetNegativeButtonText(string text) { info.NegativeButtonText = text; return this; }
                public PromptInfo Build() => info;
            }
        }
    }
}
