/*
 * Keeps the https link that opened the app in a static field, so the instance from
 * DependencyService and the short-lived instances made in ProcessIntent see one value. Only VIEW
 * intents with an https scheme are taken. A url that does not parse as absolute leaves the earlier
 * link in place.
 */
using System;
using Android.Content;
using Alnovo.App.Lib.Android.Services;
using Alnovo.App.PCL.DeepLinking;
using Xamarin.Forms;

[assembly: Dependency(typeof(DeepLinkLoader))]

namespace Alnovo.App.Lib.Android.Services
{
    /// <summary>
    /// An https link that opened the app; the intent handlers and the app's instance share it.
    /// </summary>
    public class DeepLinkLoader : IDeepLinkLoader
    {
        static Uri _deepLink;

        public Uri DeepLink
        {
            get => _deepLink;
            set => _deepLink = value;
        }

        public void ProcessIntentInstance(string url)
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                _deepLink = uri;
            }
        }

        public void Clear()
        {
            _deepLink = null;
        }

        public static void ProcessIntent(ContentResolver contentResolver, Intent intent)
        {
            if (intent?.Action == Intent.ActionView && intent.Data?.Scheme == "https")
            {
                new DeepLinkLoader().ProcessIntentInstance(intent.DataString);
            }
        }
    }
}
