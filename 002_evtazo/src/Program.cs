/*
 * Entry point of a Windows service that must run as LocalSystem: Main builds the shared static
 * objects, then picks a path from command-line parameters, either running one check and exiting,
 * starting a forced update, returning early, or handing control to the service host. The static
 * IPC server and auto-updater are created only on the service path, and the other static methods
 * act on that updater afterwards.
 */
namespace evtazo
{
    using evtazo.AutoUpdate;
    using Pipe.Interfaces;
    using SolsaVik.Shared;
    using System;
    using System.Configuration.Install;
    using System.Diagnostics;
    using System.Security.Principal;
    using System.ServiceProcess;

    internal static class Program
    {
        public static IPCServer IPC;
        public static AutoUpdater MSIUpdater;
        public static User currentUser;
        public static CLIConfig CLIConfig;
        public static AppEvents AppEvents;
        public static ErrorReporting SentryClient { get; set; }
        private static bool isRelease = true;

        private static void Main(string[] args)
        {
            AppEvents = new AppEvents();
            CLIConfig = new CLIConfig(args);
            SentryClient = new ErrorReporting();
            currentUser = new User();
            // EventLog.WriteEntry needs a Source, so this must run before the error entry written
            // below.
            AppLog.Source = "SolsaVik Service";
            WindowsIdentity currentIdentity = WindowsIdentity.GetCurrent();
            SecurityIdentifier EvaluatingSID = new SecurityIdentifier(currentIdentity.User.ToString());
            // isRelease is always true here, so any account other than LocalSystem ends the
            // process with exit code 5.
            if (!EvaluatingSID.IsWellKnown(WellKnownSidType.LocalSystemSid) && isRelease)
            {
                Exception e = new Exception("Unable to start service due to process starting as a non-system account");
                e.Data.Add("User", currentIdentity);
                LogWriter.Capture(e.Message, entryType: "error", e: null, trackUsage: false);
                Program.AppLog.WriteEntry("Unable to start service due to process starting as a non-system account", EventLogEntryType.Error);
                Environment.Exit(5);
                return;
            }

            // A one-off check returns before IPC and MSIUpdater are created, so they stay null on
            // this path.
            if (CLIConfig.GetParam("ExecuteCheck") != "")
            {
                Check.Check.ExecuteCheck(CLIConfig.GetParam("ExecuteCheck"), true);
                return;
            }

            new ElectronApp();
            new Fix();
            IPC = new IPCServer();
            MSIUpdater = new AutoUpdater(forceUpdate: false);
            if (CLIConfig.GetParam("StandAloneMode") == "true")
            {
                Service1.OnStartWithoutService();
            }

            // Console.ReadKey blocks until a key is pressed, so service start waits after a forced
            // update.
            if (CLIConfig.GetParam("StartAutoUpdate") == "true")
            {
                MSIUpdater.Start(force: true);
                Console.ReadKey();
            }

            if (CLIConfig.GetParam("IgnoreService") == "true")
            {
                LogWriter.Debug("Ignoring running service");
                return;
            }

            LogWriter.Debug("Starting service in stand-alone mode");
            // ServiceBase.Run blocks until the service stops.
            ServiceBase.Run(new ServiceBase[]
            {
                new Service1()
            });
        }

        public static void StartAutoUpdate(bool force)
        {
            // MSIUpdater is null if Main took an early path, so the call is skipped instead of
            // throwing.
            if (MSIUpdater != null)
            {
                MSIUpdater.Restart();
            }
        }

        public static void DisableAutoUpdate()
        {
            if (MSIUpdater != null)
            {
                MSIUpdater.Stop();
            }
        }

        public static void ModifyAU(string settingName, string value)
        {
            
            // Only "update-interval" is handled; any other setting name does nothing.
            switch (settingName)
            {
                case "update-interval":
                    {
                        // Reads up to four leading digits: "30m" gives 30, "12345" gives 1234, and
                        // "abc" fails to match and leaves the interval unchanged. Four digits keep
                        // the value within int range.
                        var check = new System.Text.RegularExpressions.Regex(@"^(\d{1,4})");
                        var match = check.Match(value);
                        if (match.Success)
                        {
                            int newInterval = Convert.ToInt32(match.Groups[0].Value);
                            LogWriter.Capture(string.Format("setting interval {0}", newInterval), "info");
                            MSIUpdater.SetUpdateInterval(newInterval);
                        }
                        break;
                    }
            }
        }

        public static System.Diagnostics.EventLog AppLog = new EventLog("Application");
    }
}
