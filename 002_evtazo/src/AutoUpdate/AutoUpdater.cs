/*
 * Runs a periodic update cycle for the installed application. A System.Timers.Timer, or an
 * optional forced run at construction, calls StartAUProcess, which asks the update feed for the
 * latest version, downloads the MSI to the temp folder, verifies its SHA-512 checksum and runs an
 * uninstall-then-install command through cmd.exe. Each stage reports its status on the AUTO_UPDATE
 * event channel via SendEvent, which also keeps the last status in currentStatus so Restart can
 * replay it. The updateInProgress flag stops a second cycle from starting while one runs. A static
 * CancellationTokenSource, replaced before each HTTP call, lets Start and Stop cancel the pending
 * request.
 */
using System;
using System.Threading;
using System.Net.Http;
using System.Threading.Tasks;
using System.IO;
using System.Linq;
using SolsaVik.Shared;
using System.Timers;
using System.Security.Cryptography;
using System.Net;
using evtazo.models;

namespace evtazo.AutoUpdate
{
    class AutoUpdater
    {
        /// <summary>
        /// True between StartScheduler and StopScheduler; Start uses it to refuse a second
        /// non-forced start, and SetUpdateInterval uses it to decide whether to rebuild the timer.
        /// </summary>
        public bool Running = false;

        /// <summary>
        /// Guards StartAUProcess against overlapping cycles, because the timer's Elapsed handler
        /// fires on every interval whether or not the previous cycle has finished.
        /// </summary>
        bool updateInProgress = false;
        public static CancellationTokenSource HTTPCancelToken; // Used to limit or Cancel any HTTP calls

        /// <summary>
        /// Last event type sent by SendEvent; Restart re-sends it when a cycle is already running
        /// so the listener learns the current stage.
        /// </summary>
        static string currentStatus = "";

        // How often do we want to check for updates, in hours
        int updateIntervalHours = 4;
        /// <summary>
        /// SetUpdateInterval ignores any value below this floor, so the timer period is never
        /// shorter than one hour.
        /// </summary>
        int updateIntervalMinimuimHours = 1;

        private System.Timers.Timer Scheduler;
        public AutoUpdater(bool forceUpdate)
        {
            // Log start
            LogWriter.Capture("AU process started", "info");

            // These are process-wide static settings, so they apply to every later
            // ServicePointManager-managed connection in the app, not just the updater's.
            System.Net.ServicePointManager.Expect100Continue = true;
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            if (forceUpdate)
            {
                // StartAUProcess is async void, so this returns at its first await and the timer
                // below is started while the check is still running.
                this.StartAUProcess();
            }
            this.StartScheduler();
        }

        /// <summary>
        /// Records the event type as the current status before forwarding it, with an optional
        /// error text, on the AUTO_UPDATE channel.
        /// </summary>
        static void SendEvent(string eventType, string error = "")
        {
            currentStatus = eventType;
            Program.AppEvents.ElectronIPC(KnownEvents.AUTO_UPDATE, eventType, error);
        }

        /// <summary>
        /// Values under the one-hour floor are dropped silently. An accepted value restarts a
        /// running timer so the new period counts from now, e.g. 6 hours becomes 21,600,000 ms, and
        /// then triggers an immediate cycle, which only logs if one is already in progress.
        /// </summary>
        public void SetUpdateInterval(int valHours)
        {
            if (valHours >= updateIntervalMinimuimHours)
            {
                this.updateIntervalHours = valHours;
                LogWriter.Capture($"Setting update interval to every {valHours} mins", "info");
                if (this.Running)
                {
                    this.StopScheduler();
                    this.StartScheduler();
                }

                this.StartAUProcess();
            }
        }

        /// <summary>
        /// The result of CheckForUpdate picks the branch: updateAvailable leads to download,
        /// checksum check and install; otherwise a processError, then a webError, is reported as
        /// ERROR; with neither it reports NO_UPDATE. Every path except a successful install clears
        /// updateInProgress so the next timer tick can try again.
        /// </summary>
        async private void StartAUProcess()
        {
            if (!this.updateInProgress)
            {
                this.updateInProgress = true;
                var result = await CheckForUpdate();

                if (result.updateAvailable) // If an update is available
                {
                    SendEvent(AUTypes.UPDATE_AVAILABLE);

                    var downloadResult = await DownloadMSI(result);
                    // Runs whatever the download result was; a missing file raises an IOException
                    // inside IsFileLocked, so this then returns false.
                    var validateFile = await Utils.ValidateFile(result.targetMSILocation, result.expectedChecksum);

                    // Both conditions are needed: a 200 status with a mismatched hash, or a
                    // matching hash with any other status, goes to the error branch.
                    if (downloadResult.statusCode == 200 && validateFile)
                    {
                        SendEvent(AUTypes.INSTALLING);
                        var installFailed = await StartMSIInstall(result.targetMSILocation);

                        // StartMSIInstall returns true on failure, so only this branch clears the
                        // flag; after a successful install the flag stays set and later ticks in
                        // this process are turned away.
                        if (installFailed)
                        {
                            this.updateInProgress = false;
                            SendEvent(AUTypes.ERROR);
                            LogWriter.Capture("Unable to finish MSI install process", "error");
                        }
                    }
                    else
                    {
                        this.updateInProgress = false;
                        SendEvent(AUTypes.ERROR);
                        // Only the download's errors are logged here; a checksum mismatch was
                        // already reported by ValidateFile over the event channel.
                        var processError = downloadResult.processError;
                        var webError = downloadResult.webError;

                        LogWriter.Capture($"Unable to start AU process at this time", "info");
                        if (processError != null)
                        {
                            LogWriter.Capture(processError.Message, "error");
                        }

                        if (webError != null)
                        {
                            LogWriter.Capture(webError.Message, "error");
                        }
                    }
                }

                // Errors:
                else if (result.processError != null)
                {
                    this.updateInProgress = false;
                    SendEvent(AUTypes.ERROR);
                    LogWriter.Capture("Unable to start AU process at this time", "info");
                    LogWriter.Capture(result.processError.Message, "error");
                }
                else if (result.webError != null)
                {
                    this.updateInProgress = false;
                    SendEvent(AUTypes.ERROR);
                    LogWriter.Capture("Unable to start AU process at this time", "info");
                    LogWriter.Capture(result.webError.Message, "error");
                }
                else
                {
                    this.updateInProgress = false;
                    SendEvent(AUTypes.NO_UPDATE);
                    LogWriter.Capture("No update available", "info");
                }

            }
            else
            {
                LogWriter.Capture("Update is already in progress", "info");
            }
        }

        /// <summary>
        /// A non-forced call is ignored while the timer is running. Otherwise pending HTTP work is
        /// cancelled and the timer rebuilt, so the next tick is a full interval away; a forced call
        /// also starts a cycle immediately.
        /// </summary>
        public void Start(bool force)
        {
            if (this.Running && !force)
            {
                LogWriter.Capture("AU process is already running!", "warn");
                return;
            }

            LogWriter.Capture($"Starting update process. Forced: {force}", "info");

            // Cancel any pending http requests first
            if (HTTPCancelToken != null) HTTPCancelToken.Cancel();
            StopScheduler();
            StartScheduler();

            if (force)
            {
                StartAUProcess();
            }
        }

        /// <summary>
        /// Cancels whichever request currently owns HTTPCancelToken and stops the timer;
        /// updateInProgress is not touched here.
        /// </summary>
        public void Stop()
        {
            LogWriter.Capture("Stoping update process", "info");

            // Cancel any pending http requests first
            if (HTTPCancelToken != null) HTTPCancelToken.Cancel();
            this.StopScheduler();
        }

        /// <summary>
        /// Acts only if a timer was ever created; the disposed timer stays referenced until a later
        /// StartScheduler replaces it.
        /// </summary>
        public void StopScheduler()
        {
            if (this.Scheduler != null)
            {
                this.Running = false;
                this.Scheduler.Stop();
                this.Scheduler.Dispose();
            }
        }
        public void StartScheduler()
        {
            // Converts hours to milliseconds and caps the result at int.MaxValue, the largest
            // interval the timer accepts. For example, 4 hours gives 14,400,000 ms, and any
            // setting above 596 hours is clamped to about 24.8 days.
            double checkInterval = Math.Min(updateIntervalHours * 60d * 60 * 1000, int.MaxValue);
            var nextTrigger = DateTime.Now.AddMilliseconds(checkInterval);

            LogWriter.Capture($"Next AU trigger will be at {nextTrigger.ToUniversalTime()}", "info");
            Running = true;
            this.Scheduler = new System.Timers.Timer(checkInterval);
            // Each tick starts a cycle; ticks that arrive during a running cycle are turned away
            // by the updateInProgress check.
            this.Scheduler.Elapsed += (source, e) => this.StartAUProcess();
            this.Scheduler.AutoReset = true;
            this.Scheduler.Enabled = true;
            this.Scheduler.Start();
        }

        /// <summary>
        /// While a cycle runs, this re-sends the last status instead of restarting, so the caller
        /// still gets the current stage; otherwise Stop followed by a forced Start cancels
        /// requests, rebuilds the timer and checks now.
        /// </summary>
        public void Restart()
        {
            if (updateInProgress)
            {
                Program.AppEvents.ElectronIPC(KnownEvents.AUTO_UPDATE, currentStatus, "");
                LogWriter.Capture("Tried to restart AU process. Update is already in progress", "info");
            }
            else
            {
                this.Stop();
                this.Start(true);
            }
        }

        /// <summary>
        /// Builds the feed URL from config and returns the Request result enriched with the parsed
        /// response. A missing version returns early with a processError and updateAvailable left
        /// unset. The body is expected as a version and a hex checksum separated by a space; the
        /// first part goes to ParseUpdate and the second becomes expectedChecksum.
        /// </summary>
        async Task<AURequest> CheckForUpdate()
        {
            // Initiate the cancel token
            HTTPCancelToken = new CancellationTokenSource();

            SendEvent(AUTypes.CHECKING);
            LogWriter.Capture("Checking for MSI update.", "info");

            var config = new Config();
            var defaultRequest = new AURequest(config.endpoint, "");
            var thisVersion = config.version;

            if (string.IsNullOrEmpty(thisVersion))
            {
                var msg = $"Unable to check for update: version is not set \n {config.version}";
                LogWriter.Capture(msg, "error");
                defaultRequest.processError = new Exception(msg);
                return defaultRequest;
            }

            if (config.buildNumber.Length > 0) thisVersion += $".{config.buildNumber}";
            string endpoint = $"{config.endpoint}/msi/update/{config.env}/{thisVersion}";

            if (!string.IsNullOrEmpty(config.region))
            {
                endpoint += $@"/{config.region}";
                // The region is sent both as the last path segment and as an app-region header.
                Request.AddHeader("app-region", config.region);
            }

            LogWriter.Capture("Using the feed URL " + endpoint, "info");
            LogWriter.Debug(string.Join(", ", config.GetType().GetProperties().Select(p => p.Name)));
            var r = await Request.Get(endpoint, HTTPCancelToken.Token);

            if (!string.IsNullOrEmpty(r.content) && r.statusCode == 200)
            {
                // A non-empty 200 body must contain a space, or responseSplit[1] throws.
                var responseSplit = r.content.Split(' ');
                r.expectedVersion = responseSplit[0];
                r.expectedChecksum = responseSplit[1];
                r.updateAvailable = Utils.ParseUpdate(r.content, config.version, config.buildNumber);
                // The download always targets the env's latest build rather than the version just
                // read; the checksum from this response is what ties the two together.
                r.downloadURL = $"{config.endpoint}/msi/download/{config.env}/latest";
                r.installedVersion = config.version;

                // The name uses the same prefix and .msi suffix that CleanUpOldInstallers matches,
                // so older installers in the temp folder are removed at install time while this
                // one is kept.
                r.targetMSILocation = System.IO.Path.GetTempPath() + @"\" + "SolsaVik-" + defaultRequest.UpdateID + ".msi";
            }

            return r;
        }

        // Returns true when the install could not be completed
        async Task<bool> StartMSIInstall(string targetMSIFile)
        {
            // Runs on a thread-pool thread. The order matters: old installers are purged, config
            // is backed up and IPC is torn down before the app is killed, and msiexec runs only
            // after a confirmed kill.
            return await Task.Run(async () =>
            {
                LogWriter.Capture("MSI executing", "info");
                SendEvent(AUTypes.INSTALLING);
                // Blocks the pool thread for a fixed two seconds after the INSTALLING event before
                // teardown starts.
                Thread.Sleep(2000);

                Utils.CleanUpOldInstallers(targetMSIFile);
                ElectronApp.BackupConfig();
                Program.IPC.Cleanup();

                var appKilled = await ElectronApp.KillAppAsync(new TaskCompletionSource<bool>(), 0, false).ConfigureAwait(false);
                if (appKilled)
                {
                    var installCommand = $"msiexec /I \"{targetMSIFile}\" /quiet /qn /norestart";
                    var uninstallCommand = $"msiexec /X {Utils.GetSolsaVikInstallerProp("UninstallString")} /quiet /qn /norestart";
                    // start /wait makes cmd wait for the uninstall, and && runs the install only
                    // if the uninstall succeeded; any non-zero exit code from cmd is treated as a
                    // failed install.
                    var args = $"/C start /wait {uninstallCommand} && {installCommand}";

                    var exitCode = await SolsaVik.Shared.Extensions.Process.StartProcessAsync(@"C:\Windows\System32\cmd.exe", args);
                    if (exitCode != 0)
                    {
                        LogWriter.Capture($"Unable to execute MSI install command. Exit code: {exitCode}", "error");
                        return true;
                    }
                    return false;
                }

                LogWriter.Capture("App could not be terminated", "error");
                return true;
            });
        }

        /// <summary>
        /// Replaces the cancel token so Stop can abort this download, and sends the expected
        /// checksum and installed version as headers. The returned request carries the status code
        /// and any processError or webError that StartAUProcess inspects.
        /// </summary>
        async Task<AURequest> DownloadMSI(AURequest checkForUpdateRequest)
        {
            // Initiate the cancel token
            HTTPCancelToken = new CancellationTokenSource();

            SendEvent(AUTypes.DOWNLOADING);
            LogWriter.Debug("Downloading MSI from " + checkForUpdateRequest.downloadURL);

            Request.AddHeader("expectedChecksum", checkForUpdateRequest.expectedChecksum);
            Request.AddHeader("currentAppVersion", checkForUpdateRequest.installedVersion);
            return await Request.Download(checkForUpdateRequest.downloadURL, checkForUpdateRequest.targetMSILocation, HTTPCancelToken.Token);
        }

        /// <summary>
        /// Joins the message and stack trace into one text that is both logged and sent with an
        /// ERROR event.
        /// </summary>
        static void OnError(string msg, string stackTrace = "")
        {
            var outMsg = $"{msg}. Stacktrace: {stackTrace}";
            LogWriter.Capture("AutoUpdate: " + outMsg, "error");
            SendEvent(AUTypes.ERROR, outMsg);
        }
    }
}
