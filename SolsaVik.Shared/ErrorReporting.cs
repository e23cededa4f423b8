using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SolsaVik.Shared
{
    /// <summary>
    /// Error reporting without a reachable service: breadcrumbs (the last 100) and tags are kept in
    /// memory for the process, and each error is written with them to the log.
    /// </summary>
    public class ErrorReporting
    {
        private const int MaxBreadcrumbs = 100;
        private static readonly object ReportLock = new object();
        private static readonly Queue<string> Breadcrumbs = new Queue<string>();
        private static readonly Dictionary<string, string> Tags = new Dictionary<string, string>();
        private static ErrorReporting instance;

        public static ErrorReporting Sentry()
        {
            lock (ReportLock)
            {
                if (instance == null)
                    instance = new ErrorReporting();
                return instance;
            }
        }

        public void AddBreadcrum(string category, string message, string level = "info")
        {
            KeepBreadcrumb(category, message, level);
        }

        public void AddTag(string key, string value)
        {
            lock (ReportLock)
            {
                Tags[key ?? ""] = value;
            }
        }

        public void LogError(Exception e)
        {
            if (e == null)
                return;

            var text = new StringBuilder(e.ToString());
            lock (ReportLock)
            {
                if (Tags.Count > 0)
                    text.Append(Environment.NewLine + "Tags: " + string.Join(", ", Tags.Select(t => t.Key + "=" + t.Value)));
                foreach (var crumb in Breadcrumbs)
                    text.Append(Environment.NewLine + "  " + crumb);
            }
            LogWriter.Append("error", text.ToString());
        }

        internal static void KeepBreadcrumb(string category, string message, string level)
        {
            lock (ReportLock)
            {
                Breadcrumbs.Enqueue(string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}: {3}", DateTime.Now, level, category, message));
                while (Breadcrumbs.Count > MaxBreadcrumbs)
                    Breadcrumbs.Dequeue();
            }
        }
    }
}
