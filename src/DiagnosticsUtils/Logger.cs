/*
 * Builds one text line per call from a level tag, the message, and the optional exception and
 * details, then appends it to the log file, creating the folder when it is missing. The four
 * public methods differ only in the tag they pass to Add.
 */
using System;
using System.IO;

namespace SebWindowsClient.DiagnosticsUtils
{
    /// <summary>
    /// Appends SEB's log lines to SebClient.log in %AppData%\SecureExamBrowser\. Safe from several
    /// threads at once; a write that fails never throws at the caller.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Serializes folder creation and appending within this process, so lines written from
        /// different threads do not interleave inside one line.
        /// </summary>
        private static readonly object Gate = new object();

        public static void AddError(string message, object eventSource = null, Exception exception = null, string details = null)
        {
            Add("ERROR", message, exception, details);
        }

        public static void AddWarning(string message, object eventSource = null, Exception exception = null, string details = null)
        {
            Add("WARNING", message, exception, details);
        }

        public static void AddInformation(string message, object eventSource = null, Exception exception = null, string details = null)
        {
            Add("INFO", message, exception, details);
        }

        public static void AddVerbose(string message, object eventSource = null, Exception exception = null, string details = null)
        {
            Add("VERBOSE", message, exception, details);
        }

        private static void Add(string level, string message, Exception exception, string details)
        {
            try
            {
                // A line reads as the timestamp, then "[WARNING] message | IOException: text |
                // details". The exception adds only its type name and message, not its stack trace
                // or inner exceptions.
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + message;
                if (exception != null)
                {
                    line += " | " + exception.GetType().Name + ": " + exception.Message;
                }
                if (!string.IsNullOrEmpty(details))
                {
                    line += " | " + details;
                }
                // Resolved on each call and outside the lock. An exception here is swallowed just
                // like a failed write.
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SecureExamBrowser");
                lock (Gate)
                {
                    Directory.CreateDirectory(folder);
                    File.AppendAllText(Path.Combine(folder, "SebClient.log"), line + Environment.NewLine);
                }
            }
            catch
            {
                // Logging must never interrupt the caller.
            }
        }
    }
}
