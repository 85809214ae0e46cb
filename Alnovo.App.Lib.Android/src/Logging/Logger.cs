/*
 * Registered with Xamarin.Forms' DependencyService as the platform ILogger; it sends each level to
 * Android's log under one tag. Exceptions go in as errors with their full ToString text, stack
 * trace included.
 */
using System;
using Alnovo.App.PCL.Logging;
using Xamarin.Forms;

[assembly: Dependency(typeof(Alnovo.App.Lib.Android.Logging.Logger))]

namespace Alnovo.App.Lib.Android.Logging
{
    /// <summary>
    /// Writes to Android's log.
    /// </summary>
    public class Logger : ILogger
    {
        const string Tag = "Alnovo";

        public static Logger Instance { get; } = new Logger();

        public void LogInformation(string information) => global::Android.Util.Log.Info(Tag, information);

        public void LogWarning(string warning) => global::Android.Util.Log.Warn(Tag, warning);

        public void LogError(string error) => global::Android.Util.Log.Error(Tag, error);

        public void LogException(Exception ex) => global::Android.Util.Log.Error(Tag, ex.ToString());
    }
}
