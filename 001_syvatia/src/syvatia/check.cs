/*
 * Runs compliance checks on Windows settings and prints each verdict to the console as 1, 0 or a
 * reported value, with " | GP" appended when the verdict comes from Group Policy. CheckAutoPlay
 * asks an AutoPlayService for the policy and falls back to local settings. CheckFirewall combines
 * firewall profile registry values with the mpssvc service state. CheckIfPasswordRequiredFromSleep
 * combines power scheme data with a password detector. CheckScreenSaverTimeout reads the policy
 * desktop key and the user desktop key. Each path shown ends in one call to Success or Failed.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Net.NetworkInformation;
using System.Management;
using ManagedNativeWifi;
using System.Linq;
using Newtonsoft.Json;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Net.Security;
using syvatia.api.registry;
using syvatia.api.user;
using SolsaVik.Shared;
using syvatia.check.apdi;
using System.ServiceProcess;

namespace syvatia
{
    public class Check
    {
        /// <summary>
        /// Maps a name to a registry subkey followed by one or more value names; server-2016 lists
        /// two values, NoAutoUpdate and AUOptions.
        /// </summary>
        static Dictionary<string, string[]> paths = new Dictionary<string, string[]>() {
            { "windows-10-paused", new string[] { "SOFTWARE\\Microsoft\\WindowsUpdate\\UX\\Settings", "PauseUpdatesExpiryTime" } },
            { "windows-10-GPO", new string[] { "SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate\\AU", "AUOptions" } },
            { "machine-GPO", new string[] { "SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate\\AU", "AUOptions" } },
            { "GPO", new string[] { "SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate\\AU", "AUOptions" } },
            { "server-2016", new string[] { "SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate\\AU", "NoAutoUpdate", "AUOptions" } },
            { "server-override", new string[] { "SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate\\AU", "AUOptions" } },
            { "server-pre-2016", new string[] { "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\WindowsUpdate\\Auto Update", "AUOptions" } },
            { "pre-windows10", new string[] { "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\WindowsUpdate\\Auto Update", "AUOptions" } }
        };

        /// <summary>
        /// CheckFirewall reopens and disposes this key on every call, so it holds no state between
        /// calls.
        /// </summary>
        private static RegistryKey HKLM;
        private static RegistryKey HKCU;

        /// <summary>
        /// Prints 1 or 0 for result, tagged with " | GP" when isPolicy is set.
        /// </summary>
        private static void WriteResult(bool isPolicy, bool result)
        {
            if (result)
            {
                Success(isPolicy);
                return;
            }

            Failed(isPolicy);
        }

        /// <summary>
        /// Policy takes precedence: a verdict from IsAPDisabledByPolicy is printed with the GP tag,
        /// and local settings are consulted only when the policy call throws.
        /// </summary>
        public static void CheckAutoPlay()
        {
            var autoPlayService = new AutoPlayService(
                new RegistryAPI(),
                new UserAPI()
            );

            try
            {
                // policy
                WriteResult(true, autoPlayService.IsAPDisabledByPolicy());
            }
            catch (NotDefinedAutoPlayPolicy)
            {
                // No AutoPlay policy is defined, so the user's local settings decide, and the
                // verdict is printed without the GP tag.
                try
                {
                    // local settings
                    WriteResult(false, autoPlayService.IsAPDisabledByLocalSettings());
                }
                catch (Exception ex2)
                {
                    // If local settings cannot be read either, the check prints 0 as a non-policy
                    // result and logs the error.
                    WriteResult(false, false);
                    SolsaVik.Shared.LogWriter.Write("Couldn't define autoplay by user settings", ex2.ToString());
                }
            }
            catch (Exception ex)
            {
                // Any other policy failure also falls back to local settings. If both sources
                // fail, the check prints 0 | GP and logs both exceptions.
                try
                {
                    WriteResult(false, autoPlayService.IsAPDisabledByLocalSettings());
                }
                catch (Exception ex2)
                {
                    WriteResult(true, false);
                    SolsaVik.Shared.LogWriter.Write("Couldn't define autoplay settings by GPO and user settings", ex.ToString(), ex2.ToString());
                }
            }
        }

        /// <summary>
        /// A non-empty customOutput replaces the default 1; for example, Success(true, "600")
        /// prints 600 | GP.
        /// </summary>
        private static void Success(bool GroupPolicy = false, string customOutput = "")
        {
            var result = customOutput.Length > 0 ? customOutput : "1";
            if (GroupPolicy)
            {
                Console.WriteLine(result + " | GP");
                return;
            }
            Console.WriteLine(result);
        }

        /// <summary>
        /// Works like Success, with 0 as the default text.
        /// </summary>
        private static void Failed(bool GroupPolicy = false, string customOutput = "")
        {
            var result = customOutput.Length > 0 ? customOutput : "0";
            if (GroupPolicy)
            {
                Console.WriteLine(result + " | GP");
                return;
            }
            Console.WriteLine(result);
        }

        /// <summary>
        /// A profile passes only if EnableFirewall contains "1" and mpssvc is both enabled and
        /// running. A missing profile key counts as disabled.
        /// </summary>
        private static bool ProcessResult(RegistryKey key)
        {
            object KeyValue = key?.GetValue("EnableFirewall");
            ServiceResult svcCheck = Util.checkService("mpssvc");

            bool serviceDisabled = !svcCheck.isEnabled && !svcCheck.isRunning ? true : false;

            // A present profile key whose EnableFirewall value is missing also fails here.
            if (KeyValue == null) return false;

            // This is a substring test on the value's text: a DWORD of 1 gives "1" and passes, and
            // 0 gives "0" and fails.
            if (KeyValue.ToString().Contains("1"))
            {
                if (!serviceDisabled)
                {
                    if (svcCheck.isRunning && svcCheck.isEnabled)
                        return true;
                    else
                        return false;
                }
                else
                    return false;
            }
            return false;
        }

        /// <summary>
        /// Domain membership decides which firewall profiles must pass. A domain-joined machine
        /// needs both DomainProfile and StandardProfile; any other machine needs StandardProfile
        /// or, failing that, PublicProfile.
        /// </summary>
        public static void CheckFirewall()
        {
            ServiceResult svcCheck = Util.checkService("mpssvc");
            bool serviceDisabled = !svcCheck.isEnabled && !svcCheck.isRunning ? true : false;
            bool isDomainJoined = ComputerConfig.Networking.IsPartOfDomain(false);

            if (Environment.Is64BitOperatingSystem)
                HKLM = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            else
                HKLM = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);

            // WIndows Firewall

            RegistryKey public_profile = HKLM.OpenSubKey(@"System\CurrentControlSet\services\SharedAccess\Parameters\FirewallPolicy\PublicProfile");
            RegistryKey domain_profile = HKLM.OpenSubKey(@"System\CurrentControlSet\services\SharedAccess\Parameters\FirewallPolicy\DomainProfile");
            RegistryKey standard_profile = HKLM.OpenSubKey(@"System\CurrentControlSet\services\SharedAccess\Parameters\FirewallPolicy\StandardProfile");

            // Only the exact text "true" relaxes the domain rule so that StandardProfile alone is
            // enough.
            bool ignoreDomainProfileCheck = (Environment.GetEnvironmentVariable("IGNORE_DOMAIN_PROFILE_CHECK") == "true");

            if (isDomainJoined)
            {
                bool domainProfileResult = ProcessResult(domain_profile);
                bool standardProfileResult = ProcessResult(standard_profile);

                if (domainProfileResult && standardProfileResult)
                {
                    Program.SentryClient.AddBreadcrum("CHECK", "Both DomainProfile and StandardProfile is enabled", "info");
                    Success();
                }
                else if (ignoreDomainProfileCheck && standardProfileResult)
                {
                    Program.SentryClient.AddBreadcrum("CHECK", "StandardProfile is enabled", "info");
                    Success();
                }
                else
                {
                    Program.SentryClient.AddBreadcrum("CHECK", "Firewall must not be enabled", "info");
                    Failed();
                }
            }
            else if (standard_profile != null)
            {
                // A non-domain machine passes on StandardProfile first and tries PublicProfile
                // only when StandardProfile fails.
                if (ProcessResult(standard_profile) == true)
                {
                    Program.SentryClient.AddBreadcrum("CHECK", "StandardProfile is enabled", "info");
                    Success();
                }
                else
                {
                    if (public_profile != null)
                    {
                        if (ProcessResult(public_profile) == true)
                        {
                            Program.SentryClient.AddBreadcrum("CHECK", "PublicProfile is enabled", "info");
                            Success();
                        }
                        else
                        {
                            Program.SentryClient.AddBreadcrum("CHECK", "PublicProfile is disabled", "info");
                            Failed();
                        }
                    }
                    else
                    {
                        Program.SentryClient.AddBreadcrum("CHECK", "Firewall must not be enabled", "info");
                        Failed();
                    }
                }
            }
            else if (public_profile != null)
            {
                // Without a StandardProfile key, PublicProfile alone decides.
                if (ProcessResult(public_profile) == true)
                {
                    Program.SentryClient.AddBreadcrum("CHECK", "PublicProfile is enabled", "info");
                    Success();
                }
                else
                {
                    Program.SentryClient.AddBreadcrum("CHECK", "Firewall must not be enabled", "info");
                    Failed();
                }
            }
            else
            {
                Program.SentryClient.AddBreadcrum("CHECK", "Firewall must not be enabled", "info");
                Failed();
            }
            // Subkeys are closed before the base key; the null-conditional calls skip profiles
            // that were not found.
            public_profile?.Dispose();
            domain_profile?.Dispose();
            standard_profile?.Dispose();
            HKLM.Dispose();
        }

        /// <summary>
        /// Passes only when Detect_password.Check reports a password and the power setting requires
        /// one on wakeup. That setting is read from the power scheme text, or from the registry
        /// scheme when the text is empty or its first line lacks the setting.
        /// </summary>
        public static void CheckIfPasswordRequiredFromSleep()
        {
            var Power = SolsaVik.Shared.Power.GetCurrentPowerEnumerateVistaAPI();

            bool PasswordEnabled = Detect_password.Check();

            if (Power.Length > 0)
            {
                // Only the first line is examined, so the wakeup setting must sit on that line to
                // be read from the scheme text.
                var lines = Power.Split(new string[] { "\n" }, StringSplitOptions.None);

                if (lines[0].Contains("Require a password on wakeup"))
                {
                    // The line passes when it contains the character 1 anywhere; the single &
                    // evaluates both operands.
                    if ((lines[0].Contains("1")) & PasswordEnabled)
                    {
                        SolsaVik.Shared.LogWriter.Write("PRWC must be enabled via powerscheme");
                        Success();
                        return;
                    }
                    else
                    {
                        SolsaVik.Shared.LogWriter.Write("Unable to detect PRWC accurately");
                        Failed();
                        return;
                    }
                }
                else if (SolsaVik.Shared.Power.GetRegistryPowerScheme() & PasswordEnabled)
                {
                    // Reached when the scheme text exists but its first line does not mention the
                    // wakeup setting.
                    SolsaVik.Shared.LogWriter.Write("PRWC must be enabled via the registry");
                    Success();
                    return;
                }
                else
                {
                    SolsaVik.Shared.LogWriter.Write("Unable to detect PRWC accurately");
                    Failed();
                    return;
                }

            }
            else if (SolsaVik.Shared.Power.GetRegistryPowerScheme() & PasswordEnabled)
            {
                // With no scheme text at all, the registry power scheme is the only source.
                SolsaVik.Shared.LogWriter.Write("PRWC must be enabled via the registry");
                Success();
                return;
            }
            else
            {
                Failed();
                return;
            }


        }

        /// <summary>
        /// On success it prints the configured timeout value rather than 1. It checks the current
        /// user's policy desktop key first and the user's own Control Panel desktop key second.
        /// </summary>
        public static void CheckScreenSaverTimeout()
        {
            RegistryKey HKCU = Environment.Is64BitOperatingSystem ? RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64) : RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);

            string ST5M_GPO_KEY = @"Software\Policies\Microsoft\Windows\Control Panel\Desktop";
            string ST5M_UI_KEY = @"Control Panel\Desktop";

            var policiesKey = HKCU.OpenSubKey(ST5M_GPO_KEY);
            var desktopKey = HKCU.OpenSubKey(ST5M_UI_KEY);

            if (policiesKey != null)
            {
                // Check if ScreenSaveTimeOut value exists
                object policiesST5M = policiesKey.GetValue("ScreenSaveTimeOut");
                // The policy counts only when both the timeout and the screen saver executable are
                // set.
                object policiesSCRNSAVE = policiesKey.GetValue("SCRNSAVE.EXE");
                if (policiesST5M != null && policiesSCRNSAVE != null)
                {
                    SolsaVik.Shared.LogWriter.Write("Screen saver timeout must be enabled via GPO");
                    // The stored text is printed as the verdict; for example, a timeout of "600"
                    // prints 600 | GP.
                    Success(true, policiesST5M.ToString());
                }
                else
                {
                    if (desktopKey != null)
                    {
                        // When the policy key exists but is incomplete, this fallback needs only
                        // the timeout, not SCRNSAVE.EXE.
                        object desktopST5M = desktopKey.GetValue("ScreenSaveTimeOut");
                        if (desktopST5M != null)
                        {
                            SolsaVik.Shared.LogWriter.Write("Screen saver timeout must be enabled via the UI");
                            Success(false, desktopST5M.ToString());
                        }
                        else
                        {
                            SolsaVik.Shared.LogWriter.Write("Could not detect screen saver timeout via GPO");
                            Failed();
                        }
                    }
                    else
                    {
                        SolsaVik.Shared.LogWriter.Write("Could not detect screen saver timeout");
                        Failed();
                    }
                }
            }
            else if (desktopKey != null)
            {
                // Check if ScreenSaveTimeOut value exists
                object desktopST5M = desktopKey.GetValue("ScreenSaveTimeOut");
                // Without a policy key, the desktop key must hold both values, a stricter test
                // than the fallback above.
                object desktopSCRNSAVE = desktopKey.GetValue("SCRNSAVE.EXE");

                // If no policy value exists, check desktop settings
                if (desktopST5M != null && desktopSCRNSAVE != null)
                {
                    SolsaVik.Shared.LogWriter.Write("Screen saver timeout must be enabled via the UI");
                    Success(false, desktopST5M.ToString());
                }
                else
                {
                    SolsaVik.Shared.LogWriter.Write("Could not detect screen saver timeout via the UI");
                    Failed();
                }

            }
            else
            {
                SolsaVik.Shared.LogWriter.Write("Could not detect screen saver timeout");
                Failed();
            }

            if (policiesKey != null)
            {
                policiesKey.Dispose();
            }
            if (desktopKey != null)
            {
                desktopKey.Dispose();
            }



        }
    }
}
