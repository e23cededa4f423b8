/*
 * Applies fixes and prints the outcome using the same 1, 0 and " | GP" output convention as the
 * checks. FixScreenSaverTimeout writes a screen saver timeout and executable into the current
 * user's policy desktop key when that key exists, otherwise into the user's own desktop key, and
 * records a breadcrumb for the attempt.
 */
using System;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Net.NetworkInformation;
using System.Management;
using SolsaVik.Shared;
using System.ServiceProcess;

namespace syvatia
{
    public class Fix
    {
        static bool is64bit = Environment.Is64BitOperatingSystem;
        static RegistryKey HKCU;
        static RegistryKey HKU;
        static RegistryKey HKLM;

        /// <summary>
        /// Prints customOutput or 1, with " | GP" appended when GroupPolicy is set; Failed does the
        /// same with 0.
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

        public static void FixScreenSaverTimeout()
        {
            Program.SentryClient.AddBreadcrum("FIX", "Attempting to fix screen saver timeout", "info");

            RegistryKey HKCU;
            // Defaults to 300; Windows reads ScreenSaveTimeOut as seconds, so this is five
            // minutes.
            int ST5M = 300;
            string ST5M_ENV = Environment.GetEnvironmentVariable("UTILITY_ST5M_TIMEOUT");

            if (Environment.Is64BitOperatingSystem)
                HKCU = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
            else
                HKCU = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);


            if (ST5M_ENV != null && ST5M_ENV.Length > 0)
            {
                // A set, non-empty variable overrides the default. "600" gives 600, but text that
                // is not an integer, such as "10m", makes Convert.ToInt32 throw out of this
                // method.
                ST5M = Convert.ToInt32(Environment.GetEnvironmentVariable("UTILITY_ST5M_TIMEOUT"));
            }

            string ST5M_GPO_KEY = @"Software\Policies\Microsoft\Windows\Control Panel\Desktop";
            string ST5M_UI_KEY = @"Control Panel\Desktop";

            // Keys are opened writable but never created, so a fix is applied only where a key
            // already exists.
            RegistryKey policiesKey = HKCU.OpenSubKey(ST5M_GPO_KEY, true);
            RegistryKey desktopKey = HKCU.OpenSubKey(ST5M_UI_KEY, true);

            
            // The policy key is preferred when present, in the same order the screen saver check
            // reads them, and the result is tagged GP.
            if (policiesKey != null)
            {
                Program.SentryClient.AddBreadcrum("FIX", "ST5M passed", "info");
                policiesKey.SetValue("ScreenSaveTimeOut", ST5M.ToString(), RegistryValueKind.String);
                // The path is built from SystemDrive, so C: gives
                // C:\Windows\system32\scrnsave.scr; with no kind given, it is stored as REG_SZ.
                policiesKey.SetValue("SCRNSAVE.EXE", Environment.GetEnvironmentVariable("SystemDrive") + @"\Windows\system32\scrnsave.scr");
                Success(true);
            }
            else if (desktopKey != null)
            {
                desktopKey.SetValue("ScreenSaveTimeOut", ST5M.ToString(), RegistryValueKind.String);
                desktopKey.SetValue("SCRNSAVE.EXE", Environment.GetEnvironmentVariable("SystemDrive") + @"\Windows\system32\scrnsave.scr");
                Program.SentryClient.AddBreadcrum("FIX", "ST5M passed", "info");
                Success();
            }
            else
            {
                Program.SentryClient.AddBreadcrum("FIX", "ST5M failed", "info");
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
