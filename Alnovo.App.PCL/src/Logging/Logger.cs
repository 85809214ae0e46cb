/*
 * Sends information and exceptions to whichever ILogger DependencyService resolves, and skips it
 * when none is registered. It also keeps recent lines in memory, each stamped with the local time,
 * for GetLog to copy out. Every add and read locks the queue, so callers on any thread get a whole
 * list.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace Alnovo.App.PCL.Logging
{
    /// <summary>
    /// Writes to the platform's <see cref="ILogger"/> and keeps the recent lines, so SendLog can
    /// send them.
    /// </summary>
    public static class Logger
    {
        const int MaxLines = 300;
        static readonly Queue<string> lines = new Queue<string>();

        public static void LogInformation(string information)
        {
            Keep("INFO " + information);
            DependencyService.Get<ILogger>()?.LogInformation(information);
        }

        public static void LogException(Exception ex)
        {
            Keep("EXCEPTION " + ex);
            DependencyService.Get<ILogger>()?.LogException(ex);
        }

        public static List<string> GetLog()
        {
            lock (lines) return new List<string>(lines);
        }

        static void Keep(string line)
        {
            lock (lines)
            {
                lines.Enqueue(DateTime.Now.ToString("HH:mm:ss") + " " + line);
                while (lines.Count > MaxLines) lines.Dequeue();
            }
        }
    }
}
