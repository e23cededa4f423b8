/*
 * Applies remediation commands received over IPC. Execute finds a public static method of Fix by
 * name that takes one string, and invokes it with the command ID. Each fix either edits the
 * registry or runs a command through cmd.exe. It then reports through Success or Fail, which send
 * COMMAND_PASSING or COMMAND_FAILING with "id,result" on Program.IPC. Autoupdate reads the static
 * paths table, which only the constructor fills, so an instance must be built before that fix
 * runs. Autoupdate also opens the static HKLM handle at its start and disposes it at its end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using Microsoft.Win32;
using SolsaVik.Shared;
using evtazo.models;

namespace evtazo
{
    public class Fix
    {
        /// <summary>
        /// Power setting GUID that PasswordRequiredFromSleep appends to both the policy path and
        /// the power scheme path.
        /// </summary>
        private static string REQUIRE_PASSWORD_ON_WAKEUP_GUID = "0e796bdb-100d-47d6-a2d5-f7d2daa51f51";

        /// <summary>
        /// Static, and reopened at the start of each Autoupdate call and disposed at its end, so it
        /// holds no usable handle between calls.
        /// </summary>
        private static RegistryKey HKLM;

        /// <summary>
        /// Maps a scenario name to a registry subkey path followed by one or more value names.
        /// "server-2016" carries two value names: NoAutoUpdate at index 1 and AUOptions at index 2.
        /// </summary>
        public static Dictionary<string, string[]> paths = new Dictionary<string, string[]>();

        /// <summary>
        /// Because paths is static and filled with Add, a second construction throws
        /// ArgumentException on the first key that is already present.
        /// </summary>
        public Fix()
        {
            paths.Add("windows-10-paused",
                new[] {"SOFTWARE\\Microsoft\\WindowsUpdate\\UX\\Settings", "PauseUpdatesExpiryTime"});

            // This entry, "machine-GPO" and "GPO" all name the same policy key and value.
            // Autoupdate picks among them only by branch: domain, Windows 10 or older workstation.
            paths.Add("windows-10-GPO",
                new[]
                {
                    "SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate\\AU",
                    "AUOptions"
                });

            paths.Add("machine-GPO",
                new[]
                {
                    "SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate\\AU",
                    "AUOptions"
                });

            paths.Add("GPO",
                new[]
                {
                    "SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate\\AU",
                    "AUOptions"
                });

            paths.Add("server-2016", new[] {"SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate\\AU", "NoAutoUpdate", "AUOptions"});

            paths.Add("server-override",
                new[] {"SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate\\AU", "AUOptions"});

            // "server-pre-2016" and "pre-windows10" share the non-policy Auto Update key.
            paths.Add("server-pre-2016",
                new[] {"SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\WindowsUpdate\\Auto Update", "AUOptions"});

            paths.Add("pre-windows10",
                new[] {"SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\WindowsUpdate\\Auto Update", "AUOptions"});
        }

        /// <summary>
        /// IPCServer.SendEvent formats this as "event:id,result", so an empty result still leaves
        /// the trailing comma, e.g. "id,".
        /// </summary>
        private static void Success(string commandID, string result)
        {
            Program.IPC.SendEvent(KnownEvents.COMMAND_PASSING, commandID + "," + result);
        }

        private static void Fail(string commandID, string result)
        {
            Program.IPC.SendEvent(KnownEvents.COMMAND_FAILING, commandID + "," + result);
        }

        /// <summary>
        /// Resolves targetFunction only among public static methods declared on Fix that take
        /// exactly one string. The lookup is case-sensitive, so "autoupdate" does not resolve to
        /// Autoupdate. The context argument is passed as the Invoke target, which is ignored for
        /// static methods.
        /// </summary>
        public static void Execute(object context, string targetFunction, string commandID)
        {
            // A null or empty name skips reflection and goes straight to the failure report.
            MethodInfo method = string.IsNullOrEmpty(targetFunction)
                ? null
                : typeof(Fix).GetMethod(targetFunction,
                    BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly,
                    null, new[] {typeof(string)}, null);

            if (method != null)
            {
                // An exception thrown inside the fix propagates out of Execute wrapped in
                // TargetInvocationException, and GC.Collect is then not reached.
                method.Invoke(context, new object[] {commandID});
            }
            else
            {
                Program.SentryClient.AddBreadcrum("MAIN", "command does not exist");
                // Uses the same text that IPCServer sends for an invalid command, so the client
                // sees one form for both cases.
                Program.IPC.SendEvent(KnownEvents.COMMAND_FAILING, commandID + ",command does not exist");
            }

            GC.Collect();
        }

        /// <summary>
        /// Re-enables the Windows Update service if it is disabled, then writes AUOptions in the
        /// registry location chosen by server status, then domain membership, then OS name.
        /// Registry errors are reported as "Failed AOUE"; otherwise Success is sent.
        /// </summary>
        public static void Autoupdate(string commandID)
        {
            Program.SentryClient.AddBreadcrum("FIX", "Attempting to fix AOUE");
            // Written as a DWord; SetValue converts the string "4" to the number 4.
            var result = "4";

            // Opening an explicit view means a 32-bit process given Registry64 writes the native
            // keys rather than the WOW6432Node copies.
            if (ServiceConfig.is64bit)
                HKLM = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            else
                HKLM = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);

            var WindowsUpdateServiceData = Util.checkService("wuauserv");

            // Only a disabled service is changed; a service that is enabled but stopped is left
            // stopped.
            if (!WindowsUpdateServiceData.isEnabled)
            {
                Program.SentryClient.AddBreadcrum("FIX", "Detected Windows Update service is disabled");
                var WindowsUpdateService = new ServiceController("wuauserv");
                ServiceHelper.ChangeStartMode(WindowsUpdateService, ServiceStartMode.Automatic, "Windows Update");

                // Start is called only when the earlier snapshot from checkService showed the
                // service not running.
                if (!WindowsUpdateServiceData.isRunning)
                {
                    WindowsUpdateService.Start();
                }
            }

            // Every registry failure in the branches below is caught here. The service changes
            // above are outside this try.
            try
            {
                if (ServiceConfig.isServer)
                {
                    // Matched by substring of the OS name, so "Windows Server 2012 R2" takes this
                    // branch, while 2016 and later servers use the policy key in the else branch.
                    if (ServiceConfig.OS.Contains("Server 2008") || ServiceConfig.OS.Contains("Server 2012"))
                    {
                        RegistryKey autoUpdate = HKLM.OpenSubKey(paths["server-pre-2016"][0], true);
                        if (autoUpdate != null)
                        {
                            autoUpdate.SetValue(paths["server-pre-2016"][1], result, RegistryValueKind.DWord);
                        }
                        else
                        {
                            // The key is created and then reopened writable before AUOptions is
                            // set.
                            HKLM.CreateSubKey(paths["server-pre-2016"][0]);
                            autoUpdate = HKLM.OpenSubKey(paths["server-pre-2016"][0], true);
                            autoUpdate.SetValue(paths["server-pre-2016"][1], result, RegistryValueKind.DWord);
                        }

                        if (autoUpdate != null) autoUpdate.Dispose();
                    }
                    else
                    {
                        // Both entries name the same policy key, so these are two handles to one
                        // key; when the key is absent, both are null.
                        RegistryKey autoUpdateServer = HKLM.OpenSubKey(paths["server-override"][0], true);
                        RegistryKey autoUpdateServer2016 = HKLM.OpenSubKey(paths["server-2016"][0], true);
                        if (autoUpdateServer != null)
                        {
                            autoUpdateServer.SetValue(paths["server-override"][1], result, RegistryValueKind.DWord);
                            // Removing NoAutoUpdate stops it from overriding the AUOptions just
                            // written; a key without it is left as it is.
                            autoUpdateServer2016.DeleteValue(paths["server-2016"][1], false);
                        }
                        else
                        {
                            HKLM.CreateSubKey(paths["server-override"][0]);
                            autoUpdateServer = HKLM.OpenSubKey(paths["server-override"][0], true);
                            autoUpdateServer.SetValue(paths["server-override"][1], result, RegistryValueKind.DWord);
                            // The key was just created, so it holds no NoAutoUpdate.
                            autoUpdateServer2016?.DeleteValue(paths["server-2016"][1], false);
                        }

                        if (autoUpdateServer != null) autoUpdateServer.Dispose();

                        if (autoUpdateServer2016 != null) autoUpdateServer2016.Dispose();
                    }
                }
                else if (ServiceConfig.isDomainComputer)
                {
                    // Domain machines: AUOptions on the policy key is written only if that key
                    // already exists; this branch never creates it.
                    RegistryKey autoUpdateDomain = HKLM.OpenSubKey(paths["machine-GPO"][0], true);
                    RegistryKey autoUpdateDomainpre10 = HKLM.OpenSubKey(paths["pre-windows10"][0], true);
                    // Same policy key as machine-GPO, opened a second time to read AUOptions.
                    RegistryKey autoUpdateDomain10 = HKLM.OpenSubKey(paths["windows-10-GPO"][0], true);

                    if (autoUpdateDomain != null)
                    {
                        autoUpdateDomain.SetValue(paths["machine-GPO"][1], result, RegistryValueKind.DWord);
                    }

                    // On Windows 10 the Auto Update key is only checked, never created. When it is
                    // absent, AUOptions on the policy key is written again, but only if a value
                    // was already there.
                    if (ServiceConfig.OS.Contains("Windows 10"))
                    {
                        if (autoUpdateDomainpre10 == null)
                        {
                            var GPOUpdateAUOptions = autoUpdateDomain10?.GetValue(paths["windows-10-GPO"][1]);
                            if (GPOUpdateAUOptions != null)
                            {
                                autoUpdateDomain10.SetValue(paths["windows-10-GPO"][1], result, RegistryValueKind.DWord);
                            }
                        }
                    }
                    else
                    {
                        // Before Windows 10 the Auto Update key is created when missing, so this
                        // path always ends with AUOptions written there.
                        if (autoUpdateDomainpre10 != null)
                        {
                            autoUpdateDomainpre10.SetValue(paths["pre-windows10"][1], result, RegistryValueKind.DWord);
                        }
                        else
                        {
                            HKLM.CreateSubKey(paths["pre-windows10"][0]);
                            autoUpdateDomainpre10 = HKLM.OpenSubKey(paths["pre-windows10"][0], true);
                            autoUpdateDomainpre10.SetValue(paths["pre-windows10"][1], result, RegistryValueKind.DWord);
                        }
                    }

                    if (autoUpdateDomain != null) autoUpdateDomain.Dispose();

                    if (autoUpdateDomainpre10 != null) autoUpdateDomainpre10.Dispose();

                    if (autoUpdateDomain10 != null) autoUpdateDomain10.Dispose();
                }
                else
                {
                    // Non-domain Windows 10: an existing policy AUOptions is overwritten. Without
                    // the policy key, update pauses are cleared instead.
                    if (ServiceConfig.OS.Contains("Windows 10"))
                    {
                        using (var pausedAutoUpdateLocal = HKLM.OpenSubKey(paths["windows-10-paused"][0], true))
                        using (var autoUpdateLocal = HKLM.OpenSubKey(paths["windows-10-GPO"][0], true))
                        {
                            if (autoUpdateLocal != null)
                            {
                                var GPOUpdateAUOptions = autoUpdateLocal.GetValue(paths["windows-10-GPO"][1]);
                                if (GPOUpdateAUOptions != null)
                                {
                                    autoUpdateLocal.SetValue(paths["windows-10-GPO"][1], result, RegistryValueKind.DWord);
                                }
                            }
                            else
                            {
                                var pausedDate = pausedAutoUpdateLocal.GetValue(paths["windows-10-paused"][1]);
                                // The edition must equal "pro" or "enterprise" exactly, in lower
                                // case; any other edition leaves pauses in place.
                                var useProRemoval = ServiceConfig.OS_EDITION == "pro" || ServiceConfig.OS_EDITION == "enterprise";

                                // Pauses are cleared only when PauseUpdatesExpiryTime exists.
                                // Without it, the other pause values are kept even if they are
                                // present.
                                if (pausedDate != null && useProRemoval)
                                {
                                    string[] pausedAU =
                                    {
                                        "PauseFeatureUpdatesEndTime",
                                        "PauseFeatureUpdatesStartTime",
                                        "PauseQualityUpdatesEndTime",
                                        "PauseFeatureUpdatesEndTime",
                                        "PauseQualityUpdatesStartTime",
                                        "PauseUpdatesExpiryTime"
                                    };

                                    // Each value is deleted on its own. DeleteValue throws for a
                                    // missing name, and the empty catch lets the loop go on, e.g.
                                    // when a name was already removed.
                                    foreach (var key in pausedAU)
                                        try
                                        {
                                            pausedAutoUpdateLocal.DeleteValue(key);
                                        }
                                        catch
                                        {
                                        }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Older non-domain systems: an existing policy key takes precedence.
                        // AUOptions there is overwritten only if already set, and the Auto Update
                        // key is then left alone.
                        RegistryKey autoUpdate = HKLM.OpenSubKey(paths["GPO"][0], true);
                        RegistryKey autoUpdatepre10 = HKLM.OpenSubKey(paths["pre-windows10"][0], true);

                        if (autoUpdate != null)
                        {
                            var GPOUpdateAUOptions = autoUpdate.GetValue(paths["GPO"][1]);
                            if (GPOUpdateAUOptions != null)
                            {
                                autoUpdate.SetValue(paths["GPO"][1], result, RegistryValueKind.DWord);
                            }
                        }
                        else if (autoUpdatepre10 != null)
                        {
                            // Without a policy key, the Auto Update key always ends with AUOptions
                            // written, whether or not the value existed.
                            var AUOptions = autoUpdatepre10.GetValue(paths["pre-windows10"][1]);
                            if (AUOptions != null)
                            {
                                autoUpdatepre10.SetValue(paths["pre-windows10"][1], result, RegistryValueKind.DWord);
                            }
                            else
                            {
                                // The old handle is released and replaced by the one from
                                // CreateSubKey, which opens the existing key writable.
                                autoUpdatepre10.Dispose();
                                autoUpdatepre10 = HKLM.CreateSubKey(paths["pre-windows10"][0]);
                                autoUpdatepre10.SetValue(paths["pre-windows10"][1], result, RegistryValueKind.DWord);
                            }
                        }
                        else
                        {
                            autoUpdatepre10 = HKLM.CreateSubKey(paths["pre-windows10"][0]);
                            autoUpdatepre10.SetValue(paths["pre-windows10"][1], result, RegistryValueKind.DWord);
                        }

                        if (autoUpdate != null)
                        {
                            autoUpdate.Dispose();
                        }

                        if (autoUpdatepre10 != null)
                        {
                            autoUpdatepre10.Dispose();
                        }
                    }
                }

                // Sent even when a branch changed nothing, e.g. Windows 10 with no policy key and
                // no pause value, or a non-pro edition.
                Success(commandID, "");
            }
            catch (Exception e)
            {
                Program.SentryClient.LogError(e);
                Fail(commandID, "Failed AOUE");
            }

            // Reached after both success and a caught registry failure.
            HKLM.Dispose();
        }

        /// <summary>
        /// Re-enables the Windows Firewall service if it is disabled, then turns on every firewall
        /// profile with netsh through cmd.exe. It reports stdout on success or stderr on failure.
        /// </summary>
        public static void Firewall(string commandID)
        {
            Program.SentryClient.AddBreadcrum("FIX", "Attempting to fix FWEN");
            var WindowsFirewallServiceData = Util.checkService("mpssvc");
            if (!WindowsFirewallServiceData.isEnabled)
            {
                Program.SentryClient.AddBreadcrum("FIX", "Detected Windows Firewall service is disabled");
                var WindowsFirewallService = new ServiceController("mpssvc");
                ServiceHelper.ChangeStartMode(WindowsFirewallService, ServiceStartMode.Automatic, "Windows Firewall");

                if (!WindowsFirewallServiceData.isRunning)
                {
                    WindowsFirewallService.Start();
                }

                WindowsFirewallService.Dispose();
            }

            string netSHArguments = "NetSh Advfirewall set allprofiles state on";
            var proc = new Process();
            var procInfo = new ProcessStartInfo();
            procInfo.WindowStyle = ProcessWindowStyle.Hidden;
            procInfo.FileName = "cmd.exe";
            procInfo.Arguments = "/C " + netSHArguments;
            proc.StartInfo = procInfo;
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardError = true;
            proc.StartInfo.RedirectStandardOutput = true;

            proc.Start();

            StreamReader error = proc.StandardError;
            // Both streams are redirected; stdout is read to its end before stderr.
            var so = proc.StandardOutput.ReadToEnd();
            var se = error.ReadToEnd();

            // Failure is decided from stderr text, not the exit code: any stderr output of two or
            // more characters counts.
            var failed = se.Length > 1;
            if (failed)
            {
                Program.SentryClient.AddBreadcrum("FIX", "Could not fix FWEN. " + se);
                Fail(commandID, se);
            }

            // The reads above already reached end of file, so this only collects the exit.
            proc.WaitForExit();
            if (!failed) Success(commandID, so);
            proc.Dispose();
        }

        /// <summary>
        /// Writes ACSettingIndex = 1, plus DCSettingIndex = 1 on portable computers, for the power
        /// setting named by REQUIRE_PASSWORD_ON_WAKEUP_GUID. It writes under the power policy key
        /// when a power-settings GPO is present, and otherwise under the current scheme in
        /// CurrentControlSet.
        /// </summary>
        public static void PasswordRequiredFromSleep(string commandID)
        {
            Program.SentryClient.AddBreadcrum("FIX", "Attempting to fix PRWC");
            var portableComputer = ComputerConfig.Query.GetComputerType() == "portable";
            var currentPowerScheme = Util.getCurrentPowerScheme();
            var hasPowerSettingsGPO = Util.doesComputerHavePowerSettingsGPO();

            if (currentPowerScheme.Length < 0)
            {
                Program.SentryClient.AddBreadcrum("FIX", "Could not enable PRWC. Unable to detect power scheme");
                Fail(commandID, "Could not enable PRWC");
                return;
            }

            RegistryKey machine;
            // Chooses the view with Environment.Is64BitOperatingSystem, while Autoupdate uses
            // ServiceConfig.is64bit.
            if (Environment.Is64BitOperatingSystem)
                machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            else
                machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);

            // With a GPO, only the policy path is tried. The key must already exist, since nothing
            // is created.
            if (hasPowerSettingsGPO)
            {
                var requirePasswordWakeUpDomainPath = "SOFTWARE\\Policies\\Microsoft\\Power\\PowerSettings\\" + REQUIRE_PASSWORD_ON_WAKEUP_GUID;
                var requirePasswordOnWakeKey = machine.OpenSubKey(requirePasswordWakeUpDomainPath, true);
                if (requirePasswordOnWakeKey == null)
                {
                    Fail(commandID, "Could not enable PRWC");
                }
                else if (portableComputer)
                {
                    requirePasswordOnWakeKey.SetValue("ACSettingIndex", "1", RegistryValueKind.DWord);
                    requirePasswordOnWakeKey.SetValue("DCSettingIndex", "1", RegistryValueKind.DWord);
                }
                else
                {
                    requirePasswordOnWakeKey.SetValue("ACSettingIndex", "1", RegistryValueKind.DWord);
                }

                // Repeats the null test so Success is sent only when a value was written.
                if (requirePasswordOnWakeKey != null)
                {
                    Success(commandID, "PRWC enabled");
                    requirePasswordOnWakeKey.Dispose();
                }

                machine.Dispose();
            }
            else
            {
                // The current scheme's identifier forms one path segment. If this key is missing,
                // the fix fails instead of creating it.
                var requirePasswordWakeUpPath = "SYSTEM\\CurrentControlSet\\Control\\Power\\User\\PowerSchemes\\" + currentPowerScheme + "\\" + REQUIRE_PASSWORD_ON_WAKEUP_GUID;
                var requirePasswordOnWakeKey = machine.OpenSubKey(requirePasswordWakeUpPath, true);

                if (requirePasswordOnWakeKey != null)
                {
                    if (portableComputer)
                    {
                        requirePasswordOnWakeKey.SetValue("ACSettingIndex", "1", RegistryValueKind.DWord);
                        requirePasswordOnWakeKey.SetValue("DCSettingIndex", "1", RegistryValueKind.DWord);
                    }
                    else
                    {
                        requirePasswordOnWakeKey.SetValue("ACSettingIndex", "1", RegistryValueKind.DWord);
                    }

                    Success(commandID, "PRWC enabled");
                }
                else
                {
                    Fail(commandID, "Could not enable PRWC");
                }

                if (requirePasswordOnWakeKey != null) requirePasswordOnWakeKey.Dispose();

                if (machine != null) machine.Dispose();
            }
        }

        /// <summary>
        /// Runs NET USER with /PASSWORDREQ:YES for the signed-in user through cmd.exe, so that
        /// account must have a password. It reports the command's output.
        /// </summary>
        public static void EnablePasswordRequired(string commandID)
        {
            Program.SentryClient.AddBreadcrum("FIX", "Attempting to fix PSEN");
            // The signed-in desktop user; the service's own %USERNAME% is its system account.
            string netUserArguments = "NET USER \"" + SettingsManager.GetUserName() + "\" /PASSWORDREQ:YES";
            var proc = new Process();
            var procInfo = new ProcessStartInfo();
            procInfo.WindowStyle = ProcessWindowStyle.Hidden;
            procInfo.FileName = "cmd.exe";
            procInfo.Arguments = "/C " + netUserArguments;
            proc.StartInfo = procInfo;
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardError = true;
            proc.StartInfo.RedirectStandardOutput = true;

            proc.Start();

            StreamReader error = proc.StandardError;
            var so = proc.StandardOutput.ReadToEnd();
            var se = error.ReadToEnd();

            // Unlike Firewall, any stderr output, even a single character, counts as failure.
            var failed = se.Length > 0;
            if (failed)
            {
                Program.SentryClient.AddBreadcrum("FIX", "PSEN failed. " + se);
                Fail(commandID, se);
            }

            proc.WaitForExit();
            if (!failed) Success(commandID, so);
            proc.Dispose();
        }
    }
}
