using Android.Content;

namespace Alnovo.App.Lib.Android.Services
{
    /// <summary>
    /// A tapped push notification ("Notification" action) opens its ApplicationUrl as a deep link.
    /// </summary>
    public class NotificationLoader
    {
        public static void ProcessIntent(ContentResolver contentResolver, Intent intent)
        {
            if (intent?.Action != "Notification")
            {
                return;
            }

            var applicationUrl = intent.GetStringExtra("ApplicationUrl");
            if (!string.IsNullOrWhiteSpace(applicationUrl))
            {
                new DeepLinkLoader().ProcessIntentInstance(applicationUrl);
            }
        }
    }
}
