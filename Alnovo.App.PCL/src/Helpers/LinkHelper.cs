using System;
using System.Linq;
using Xamarin.Essentials;

namespace Alnovo.App.PCL.Helpers
{
    /// <summary>
    /// Documents and images linked from a page open outside the web view.
    /// </summary>
    public class LinkHelper
    {
        static readonly string[] Extensions = { ".pdf", ".png", ".jpg", ".jpeg", ".gif" };

        public bool CanHandleUrl(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;

            var path = uri.AbsolutePath.ToLower();
            return Extensions.Any(path.EndsWith);
        }

        public void HandleUrl(string url)
        {
            Launcher.OpenAsync(url);
        }
    }
}
