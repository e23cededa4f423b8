using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using SolsaVik.Shared;

namespace evtazo
{
    /// <summary>
    /// The desktop app as the service sees it: its config file and its processes.
    /// </summary>
    class ElectronApp
    {
        private static string ProcessName = "SolsaVik";
        private static int MaxKillAttempts = 5;
        private static int KillRetryDelay = 2000;

        /// <summary>
        /// The desktop app's config, written by the helper program.
        /// </summary>
        private static string ConfigPath
        {
            get { return Environment.GetEnvironmentVariable("ProgramData") + @"\SolsaVik\.config.json"; }
        }

        /// <summary>
        /// Copies the config to ".config.json.bak" beside it, replacing an older backup, so an
        /// install that rewrites the config can be undone.
        /// </summary>
        public static void BackupConfig()
        {
            string config = ConfigPath;
            string backup = config + ".bak";

            if (!File.Exists(config))
            {
                LogWriter.Capture($"No app config to back up at \"{config}\"", "warn");
                return;
            }

            try
            {
                // The config is hidden, and so is its copy; a hidden file can't be overwritten.
                if (File.Exists(backup))
                {
                    File.SetAttributes(backup, FileAttributes.Normal);
                }

                File.Copy(config, backup, true);
                LogWriter.Capture($"Backed up app config to \"{backup}\"");
            }
            catch (Exception e)
            {
                LogWriter.Capture("Unable to back up app config", "error", e);
            }
        }

        /// <summary>
        /// Ends the desktop app's processes, checking again after a delay up to MaxKillAttempts
        /// times. Without force the first attempt asks each app window to close, and only processes
        /// without one are killed; later attempts kill. tcs gets true once no process runs, false
        /// when some still run after the last attempt.
        /// </summary>
        public static Task<bool> KillAppAsync(TaskCompletionSource<bool> tcs, int attempt, bool force)
        {
            Process[] processes;
            try
            {
                processes = Process.GetProcessesByName(ProcessName);
            }
            catch (Exception e)
            {
                LogWriter.Capture("Unable to list app processes", "error", e);
                tcs.TrySetResult(false);
                return tcs.Task;
            }

            if (processes.Length == 0)
            {
                LogWriter.Capture("App is not running");
                tcs.TrySetResult(true);
                return tcs.Task;
            }

            if (attempt >= MaxKillAttempts)
            {
                LogWriter.Capture($"App is still running after {attempt} attempts to end it", "error");
                tcs.TrySetResult(false);
                return tcs.Task;
            }

            LogWriter.Capture($"Ending app, attempt {attempt + 1}");
            foreach (Process process in processes)
            {
                try
                {
                    if (force || !process.CloseMainWindow())
                    {
                        process.Kill();
                    }
                }
                catch (Exception e)
                {
                    // The process may have exited meanwhile; the next attempt looks again.
                    LogWriter.Capture($"Unable to end app process {process.Id}", "warn", e);
                }
                finally
                {
                    process.Dispose();
                }
            }

            Task.Delay(KillRetryDelay).ContinueWith(t => KillAppAsync(tcs, attempt + 1, true));
            return tcs.Task;
        }
    }
}
