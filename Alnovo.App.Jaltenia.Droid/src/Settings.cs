/*
 * Registers these settings with the DependencyService, overriding the portal host and service
 * name.
 */
using Xamarin.Forms;

[assembly: Dependency(typeof(Alnovo.App.Jaltenia.Droid.Settings))]

namespace Alnovo.App.Jaltenia.Droid
{
    public class Settings : Alnovo.App.PCL.Core.DefaultSettings
    {
        /// <summary>
        /// A set ALNOVO_HOST variable replaces the default host.
        /// </summary>
        public override string Host => System.Environment.GetEnvironmentVariable("ALNOVO_HOST") ?? "https://main.portal.example/";
        public override string ServiceName => "Bentley Synevan";
    }
}
