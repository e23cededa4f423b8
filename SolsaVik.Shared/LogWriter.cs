/*
 * Write, Debug and Capture each build a line of text and pass it with a level tag to Append, which
 * does all file work under one lock shared by every caller. The target file is picked on first
 * use, then cached and reused until an append to it fails, which starts a new search. Capture also
 * hands the message to ErrorReporting as a breadcrumb unless trackUsage is false.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace SolsaVik.Shared
{
    /// <summary>
    /// Appends timestamped lines to &lt;ProgramData&gt;\SolsaVik\logs\&lt;program&gt;.log (the temp folder when
    /// ProgramData is unset or not writable). Logging never throws to its callers.
    /// </summary>
    public class LogWriter
    {
        private static readonly object LogLock = new object();
        /// <summary>
        /// Null until an append succeeds, and set back to null when the cached file stops accepting
        /// writes, so the next Append searches again.
        /// </summary>
        private static string logFile;

        /// <summary>Writes the message followed by any further non-empty parts.</summary>
        public static void Write(string message, params string[] details)
        {
            // Null details count as none and empty parts are dropped, so Write("a", "", "b")
            // writes "a | b".
            var parts = new[] { message }.Concat(details ?? new string[0]).Where(p => !string.IsNullOrEmpty(p));
            Append("log", string.Join(" | ", parts));
        }

        /// <summary>Writes a debug line; also to the console when DEBUG is "true".</summary>
        public static void Debug(string message)
        {
            Append("debug", message);
            if (Environment.GetEnvironmentVariable("DEBUG") == "true")
            {
                try
                {
                    Console.WriteLine(message);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Writes a message with its entry type and, when given, the exception. With trackUsage the
        /// message is also kept as a breadcrumb for the next reported error.
        /// </summary>
        public static void Capture(string message, string entryType = "info", Exception e = null, bool trackUsage = true)
        {
            // The exception is added in its ToString form after " | ", but only the bare message
            // becomes the breadcrumb.
            var text = e == null ? message : message + " | " + e;
            Append(entryType, text);
            if (trackUsage)
                ErrorReporting.KeepBreadcrumb("log", message, entryType);
        }

        internal static void Append(string level, string text)
        {
            try
            {
                var line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}", DateTime.Now, level, text, Environment.NewLine);
                lock (LogLock)
                {
                    // The cached file is tried first; the search then tries ProgramData before the
                    // temp folder, and if both fail this line is lost and the next call searches
                    // again.
                    if (logFile == null || !TryAppend(logFile, line))
                    {
                        logFile = null;
                        foreach (var folder in new[] { Environment.GetEnvironmentVariable("ProgramData"), Path.GetTempPath() })
                        {
                            if (string.IsNullOrEmpty(folder))
                                continue;
                            // With an entry assembly named "syvatia" this gives
                            // ...\SolsaVik\logs\syvatia.log.
                            var file = Path.Combine(folder, "SolsaVik", "logs", ProgramName() + ".log");
                            if (TryCreateFolder(file) && TryAppend(file, line))
                            {
                                logFile = file;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private static bool TryCreateFolder(string file)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool TryAppend(string file, string line)
        {
            try
            {
                // The file is opened for each line, and FileMode.Append creates it when missing;
                // the sharing flags let other processes read, write or delete it meanwhile.
                using (var stream = new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                {
                    var bytes = Encoding.UTF8.GetBytes(line);
                    stream.Write(bytes, 0, bytes.Length);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string ProgramName()
        {
            var entry = Assembly.GetEntryAssembly();
            // With no entry assembly the name falls back to "SolsaVik".
            return entry != null ? entry.GetName().Name : "SolsaVik";
        }
    }
}
