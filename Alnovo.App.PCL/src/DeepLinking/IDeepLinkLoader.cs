using System;
namespace Alnovo.App.PCL.DeepLinking
{
    /// <summary>
    /// Deep link loader - loads arbitrary URL/params into a WebView
    /// </summary>
    public interface IDeepLinkLoader
    {
        /// <summary>
        /// Gets or sets the deep link.
        /// </summary>
        /// <value>The deep link.</value>
        Uri DeepLink { get; set; }

        /// <summary>
        /// Takes the incoming link as a raw string, not as a Uri.
        /// </summary>
        void ProcessIntentInstance(string url);

        void Clear();
    }
}
