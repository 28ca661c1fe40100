using System;
using System.Diagnostics;
using System.Globalization;

namespace Scout
{
    /// <summary>
    /// Writes the program's log lines to the trace listeners; GlobalTouch.SetupLogListner adds the
    /// one that writes Scout.log.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Info
        /// </summary>
        /// <param name="method">Name of the calling method</param>
        /// <param name="text">Text to log</param>
        public static void Info(string method, string text)
        {
            Write("INFO", method, text);
        }

        /// <summary>
        /// Verbose
        /// </summary>
        /// <param name="method">Name of the calling method</param>
        /// <param name="text">Text to log</param>
        public static void Verbose(string method, string text)
        {
            Write("VERBOSE", method, text);
        }

        private static void Write(string level, string method, string text)
        {
            Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} {1} [{2}] {3}: {4}",
                DateTime.Now, level, System.Threading.Thread.CurrentThread.ManagedThreadId, method, text));
        }
    }
}
