// Stand-in for Plugin.FirebasePushNotification (a push service, not served here): the token is
// made once per device and kept in its storage; the phone delivers a push message through
// Deliver, which raises OnNotificationReceived as the service does.
using System;
using System.Collections.Generic;
using System.IO;
using Android.App;
using Android.Content;

namespace Plugin.FirebasePushNotification
{
    public class FirebasePushNotificationTokenEventArgs : EventArgs
    {
        public FirebasePushNotificationTokenEventArgs(string token) { Token = token; }
        public string Token { get; }
    }

    public class FirebasePushNotificationDataEventArgs : EventArgs
    {
        public FirebasePushNotificationDataEventArgs(IDictionary<string, object> data) { Data = data; }
        public IDictionary<string, object> Data { get; }
    }

    public class FirebasePushNotificationResponseEventArgs : EventArgs
    {
        public FirebasePushNotificationResponseEventArgs(IDictionary<string, object> data) { Data = data; }
        public IDictionary<string, object> Data { get; }
    }

    public interface IFirebasePushNotification
    {
        string Token { get; }
        event EventHandler<FirebasePushNotificationTokenEventArgs> OnTokenRefresh;
        event EventHandler<FirebasePushNotificationDataEventArgs> OnNotificationReceived;
        event EventHandler<FirebasePushNotificationResponseEventArgs> OnNotificationOpened;
    }

    public static class CrossFirebasePushNotification
    {
        static FirebasePushNotificationManager current;
        public static IFirebasePushNotification Current => current ?? (current = new FirebasePushNotificationManager());
        /// <summary>A new process: the app subscribes again.</summary>
        internal static void Reset() => current = null;
    }

    public class FirebasePushNotificationManager : IFirebasePushNotification
    {
        public static string DefaultNotificationChannelId { get; set; }
        public static string DefaultNotificationChannelName { get; set; }

        static string TokenFile => Path.Combine(AndroidOs.DataDir, "push_token");
        public string Token => File.Exists(TokenFile) ? File.ReadAllText(TokenFile) : null;
        public event EventHandler<FirebasePushNotificationTokenEventArgs> OnTokenRefresh;
        public event EventHandler<FirebasePushNotificationDataEventArgs> OnNotificationReceived;
        public event EventHandler<FirebasePushNotificationResponseEventArgs> OnNotificationOpened;

        /// <summary>Registers the device; a new token (or a reset) is reported through OnTokenRefresh.</summary>
        public static void Initialize(Context context, bool resetToken, bool createDefaultNotificationChannel = true, bool autoRegistration = true)
        {
            var manager = (FirebasePushNotificationManager)CrossFirebasePushNotification.Current;
            if (!resetToken && manager.Token != null) return;
            // The token here is a random 32-digit hex GUID kept in a file, not a registration
            // token obtained from Firebase. createDefaultNotificationChannel and autoRegistration
            // are ignored, so no default notification channel is created, unlike the plugin, which
            // creates one when asked.
            File.WriteAllText(TokenFile, Guid.NewGuid().ToString("N"));
            AndroidOs.Looper.Enqueue(() => manager.OnTokenRefresh?.Invoke(manager, new FirebasePushNotificationTokenEventArgs(manager.Token)));
        }

        /// <summary>An intent from one of the plugin's notifications reports it opened.</summary>
        public static void ProcessIntent(Activity activity, Intent intent, bool enableDelayedResponse = true)
        {
            var extras = intent?.Extras;
            if (extras == null || !extras.Values.ContainsKey("google.message_id")) return;
            var manager = (FirebasePushNotificationManager)CrossFirebasePushNotification.Current;
            manager.OnNotificationOpened?.Invoke(manager, new FirebasePushNotificationResponseEventArgs(new Dictionary<string, object>(extras.Values)));
        }

        /// <summary>A push message arrives from the service.</summary>
        public static void Deliver(IDictionary<string, object> data)
        {
            var manager = (FirebasePushNotificationManager)CrossFirebasePushNotification.Current;
            manager.OnNotificationReceived?.Invoke(manager, new FirebasePushNotificationDataEventArgs(data));
        }
    }
}
