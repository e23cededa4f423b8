using System;
using System.Collections.Generic;
using System.ServiceProcess;
using SolsaVik.Shared;

namespace evtazo
{
    /// <summary>
    /// The Windows service "SolsaVik Service". The pipe server and the updater are created in Main;
    /// starting prepares the root folder and stopping closes what Main opened.
    /// </summary>
    public class Service1 : ServiceBase
    {
        public Service1()
        {
            ServiceName = "SolsaVik Service";
        }

        protected override void OnStart(string[] args)
        {
            SetupRootDir();
        }

        protected override void OnStop()
        {
            LogWriter.Capture("Service stopping");
            Program.IPC?.Cleanup();
            Program.MSIUpdater?.Stop();
        }

        /// <summary>
        /// Runs the start steps when the process was launched with StandAloneMode=true.
        /// </summary>
        public static void OnStartWithoutService()
        {
            SetupRootDir();
        }

        /// <summary>
        /// Creates the root folder and sets its permissions. Each step that fails is logged and the
        /// start goes on; ACLs are not available everywhere.
        /// </summary>
        private static void SetupRootDir()
        {
            LogWriter.Capture("Service starting");

            try
            {
                // The service keeps no files of its own in the root folder.
                Util.setupFiles(new Dictionary<string, string>());
            }
            catch (Exception e)
            {
                LogWriter.Capture($"Unable to set up \"{ServiceConfig.ROOT_DIR}\": {e.Message}", "error");
                Program.SentryClient?.LogError(e);
            }

            if (!Util.RemoveUserGroupPermissions(ServiceConfig.ROOT_DIR, out Exception err))
            {
                LogWriter.Capture($"Unable to remove user group permissions from \"{ServiceConfig.ROOT_DIR}\": {err?.Message}", "error");
                Program.SentryClient?.LogError(err);
            }
        }
    }
}
