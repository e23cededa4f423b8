/*
 * Decides whether the current Windows account is protected by a password or an equivalent sign-in
 * factor, and answers true when it finds one. Check first loads the local account policy (minimum
 * length and lockout threshold) and the user's network account record into static fields. It then
 * tries, in turn, the authentication type of the current identity, a registered fingerprint and a
 * known security key. If none of these settle it, it falls back to PIN, network-share or LogonUser
 * probes. Most probes run cmd.exe or PowerShell, read the registry, or call Win32 APIs through
 * P/Invoke.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.IO;
using SolsaVik.Shared;
using Microsoft.Win32;
using System.Management;
using WinBioNET;
using syvatia.models;
using Newtonsoft.Json;
using System.Security.Principal;

namespace syvatia
{
    public class Detect_password
    {
        /// <summary>
        /// Vendor substrings that IsComputerUsingSmartCard matches, case-sensitively, against each
        /// PnP device's friendly name and instance id; adding an entry widens what counts as a
        /// security key.
        /// </summary>
        private static string[] SMART_CARD_DEVICES = new string[] {"YUBICO_YUBIKEY", "THETIS", "HPERFIDO", "CRYPTOTRUST"};
        /// <summary>
        /// Authentication type names of the current Windows identity that
        /// IsUsingPasswordLessAuthentication treats as passwordless; the comparison is exact and
        /// case-sensitive.
        /// </summary>
        private static string[] AuthenticationTypes = new string[] {"Kerberos", "CloudAP", "Passport"};
        private static string[] BIOMETRIC_VENDORS = new string[] {"Kensington"};
        /// <summary>
        /// Managed mirror of the native record that NetUserGetInfo returns at level 4.
        /// Marshal.PtrToStructure maps it field by field in declaration order, so fields must not
        /// be reordered, removed or retyped, and strings are marshaled as wide Unicode pointers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct USER_INFO_4
        {
            [MarshalAs(UnmanagedType.LPWStr)] public String usri4_name;
            [MarshalAs(UnmanagedType.LPWStr)] public String usri4_password;
            public UInt32 usri4_password_age;
            public UInt32 usri4_priv;
            [MarshalAs(UnmanagedType.LPWStr)] public String usri4_home_dir;
            [MarshalAs(UnmanagedType.LPWStr)] public String usri4_comment;
            public UInt32 usri4_flags;
            [MarshalAs(UnmanagedType.LPWStr)] public String usri4_script_path;
            public UInt32 usri4_auth_flags;
            [MarshalAs(UnmanagedType.LPWStr)] public String usri4_full_name;
            [MarshalAs(UnmanagedType.LPWStr)] public String usri4_usr_comment;
            [MarshalAs(UnmanagedType.LPWStr)] public String usri4_parms;
            [MarshalAs(UnmanagedType.LPWStr)] public String usri4_workstations;
            public UInt32 usri4_last_logon;
            public UInt32 usri4_last_logoff;
            public UInt32 usri4_acct_expires;
            public UInt32 usri4_max_storage;
            public UInt32 usri4_units_per_week;
            public IntPtr usri4_logon_hours;
            /// <summary>
            /// The only field of this record read by the class: isThresholdReached compares it with
            /// the lockout threshold.
            /// </summary>
            public UInt32 usri4_bad_pw_count;
            public UInt32 usri4_num_logons;
            [MarshalAs(UnmanagedType.LPWStr)] public String usri4_logon_server;
            public UInt32 usri4_country_code;
            public UInt32 usri4_code_page;
            public IntPtr usri4_user_sid;
            public UInt32 usri4_primary_group_id;
            [MarshalAs(UnmanagedType.LPWStr)] public String usri4_profile;
            [MarshalAs(UnmanagedType.LPWStr)] public String usri4_home_dir_drive;
            public UInt32 usri4_password_expired;
        };
        
        /// <summary>
        /// Lockout threshold read from "net accounts". It stays 0 unless GetAccountPolicyInfo
        /// parses a positive number, and it is never reset, so a later zero reading keeps the
        /// earlier value.
        /// </summary>
        private static int THRESHOLD_COUNTER = 0;
        /// <summary>
        /// Minimum password length read from "net accounts", with the same rule as
        /// THRESHOLD_COUNTER: only a positive value changes it, and it is never reset.
        /// </summary>
        private static int MIN_PW_LENGTH = 0;
        /// <summary>
        /// Filled by GetNetInfo; when that call fails it keeps its default values, so
        /// usri4_bad_pw_count reads as 0.
        /// </summary>
        private static USER_INFO_4 NetUserInfo = new USER_INFO_4();
        private static bool GOT_NET_INFO = false;
        /// <summary>
        /// Evaluated once, when the type is first used, together with DOMAIN_NAME;
        /// CanNetworkShareBeCreated uses both to qualify the user name with the domain.
        /// </summary>
        private static bool IS_DOMAIN = ComputerConfig.Networking.IsPartOfDomain();
        private static string DOMAIN_NAME = ComputerConfig.Networking.GetDomain();
        /// <summary>
        /// Accepted spellings of the affirmative answer in "net user" output;
        /// NetInfoPasswordRequired compares the lowercased value with each entry.
        /// </summary>
        private static Dictionary<string, string[]> Translations = new Dictionary<string, string[]>()
        {
            { "yes", new string[]{ "yes" } }
        };

        private delegate void NetUseCallback(bool result);

        /// <summary>
        /// Declared with SetLastError so that Marshal.GetLastWin32Error in LogonUserAPI reads this
        /// call's error code.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword,
            int dwLogonType, int dwLogonProvider, out IntPtr phToken);

        /// <summary>
        /// Returns 0 on success and writes a pointer to a buffer that, at level 4, is laid out as
        /// USER_INFO_4.
        /// </summary>
        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int NetUserGetInfo(
            [MarshalAs(UnmanagedType.LPWStr)] string ServerName,
            [MarshalAs(UnmanagedType.LPWStr)] string UserName,
            int level,
            out IntPtr BufPtr);

        /// <summary>
        /// Prefixes every message so entries from this check can be told apart in the shared log.
        /// </summary>
        private static void Log(string msg)
        {
            LogWriter.Capture("PasswordCheck: " + msg);
        }

        /// <summary>
        /// Every return here is true except the two calls to LogonUserAPI, so only that probe can
        /// make the answer false. Exceptions from GetAccountPolicyInfo are not caught and leave
        /// this method. Example: take Windows 10 with no passwordless auth, fingerprint or security
        /// key, a lockout threshold of 0, USE_LOGON_USER_API set to "true" and zero bad attempts.
        /// isThresholdReached is then false, and the result is whatever LogonUserAPI returns.
        /// </summary>
        public static bool Check()
        {
            Log("Checking if password is enabled");

            

            // Both loads must run before any branch below, because the branches read
            // THRESHOLD_COUNTER, MIN_PW_LENGTH and the bad-password count that these fill.
            GetAccountPolicyInfo();
            GetNetInfo();
            
            string osName = ComputerConfig.Info.GetOSName();

            // Computed up front for all later branches. The && keeps isPasswordPINEnabled, which
            // exits the process on other systems, from running outside Windows 8 or 10.
            bool pinEnabled = (osName.Contains("Windows 8") || osName.Contains("Windows 10")) && isPasswordPINEnabled(false);
            bool willCheckNetworkShare = true;
            // Only the exact lowercase value "true" turns the LogonUser probe on.
            bool ALLOW_LOGONUSER_API = Environment.GetEnvironmentVariable("USE_LOGON_USER_API") == "true";

            // On these systems the net use probe is skipped, which leaves PIN or the final default
            // as the outcome.
            if (osName.Contains("Windows 7") || osName.Contains("Server 2008"))
            {
                willCheckNetworkShare = false;
            }

            // Checked before the Azure join lookup and the biometric checks, so a matching
            // authentication type short-circuits everything else.
            if (IsUsingPasswordLessAuthentication())
            {
                Log("Device is using passwordless auth");
                return true;
            }

            Dictionary<string, string> info = ComputerConfig.ActiveDirectory.GetAzureJoinInfo();

            // A missing key or any other value counts as not joined. A joined device still returns
            // true after a failed share probe.
            bool AZUREJOINED = info.ContainsKey("joinType") && info["joinType"] == "1";
            
            Log("AzureRegistered=" + AZUREJOINED);

            // The fingerprint and smart card checks apply only to OS names containing "Windows
            // 10"; a reader must exist and the user must have enrolled factors.
            if (osName.Contains("Windows 10") && CheckIfDeviceHasFingerprintReader() && IsFingerPrintRegistered())
            {
                Log("Computer has fingerprint reader and is setup");
                return true;
            }

            if (osName.Contains("Windows 10") && IsComputerUsingSmartCard())
            {
                Log("Computer is using smart card or security key to login");
                return true;
            }

            Log("willCheckNetworkShare: " + willCheckNetworkShare + ", OS: " + osName + ", PINENabled: " + pinEnabled);
            Log("ALLOW_LOGONUSER_API: " + ALLOW_LOGONUSER_API);

            // This branch and the THRESHOLD_COUNTER == 0 branch further down reach the same
            // results; only the logged text differs.
            if (MIN_PW_LENGTH > 0 && THRESHOLD_COUNTER == 0)
            {
                //use network and pin check
                if (ALLOW_LOGONUSER_API)
                {
                    // When the account already has bad attempts recorded, the LogonUser probe is
                    // skipped and the PIN and share checks decide instead.
                    if(isThresholdReached())
                    {
                        if(pinEnabled)
                        {
                            Log("PIN is enabled");
                            return true;
                        }
                        else if (willCheckNetworkShare)
                        {
                            Log("Checking via network share");
                            // The share probe runs first; a joined device counts as success only
                            // when that probe fails.
                            if (CanNetworkShareBeCreated() || AZUREJOINED)
                            {
                                return true;
                            }
                        }

                        // Reached when PIN is off and the share probe failed or was skipped; the
                        // method still answers true.
                        Log("Unable to detect password accurately, defaulting to true");
                        return true;
                    }
                    else
                    {
                        Log("Using LOGON USER API");
                        // The only route out of this branch that can return false.
                        return LogonUserAPI();
                    }
                } else
                {
                    if (pinEnabled)
                    {
                        Log("PIN is enabled");
                        return true;
                    }
                    else if (willCheckNetworkShare)
                    {
                        Log("Checking via network share");
                        if (CanNetworkShareBeCreated() || AZUREJOINED)
                        {
                            return true;
                        }
                    }

                    Log("Unable to detect password accurately, defaulting to true");
                    return true;
                }
                
            }
            else if(MIN_PW_LENGTH > 0 && THRESHOLD_COUNTER > 0)
            {
                // can potentially never __fail__ since we have password length defined
                if (pinEnabled)
                {
                    Log("PIN is enabled");
                    return true;
                }
                else if (willCheckNetworkShare)
                {
                    Log("Checking via network share");
                    if (CanNetworkShareBeCreated() || AZUREJOINED)
                    {
                        return true;
                    }
                }

                Log("Unable to detect password accurately, defaulting to true");
                return true;
            }

            // Reached only when MIN_PW_LENGTH is 0, that is, when no positive minimum length was
            // read.
            if (THRESHOLD_COUNTER == 0)
            {
                if (ALLOW_LOGONUSER_API)
                {
                    if (isThresholdReached())
                    {
                        if (pinEnabled)
                        {
                            Log("PIN is enabled");
                            return true;
                        }
                        else if (willCheckNetworkShare)
                        {
                            Log("Checking via network share");
                            if (CanNetworkShareBeCreated() || AZUREJOINED)
                            {
                                return true;
                            }
                        }

                        Log("Unable to detect password accurately, defaulting to true");
                        return true;
                    }
                    else
                    {
                        // Same LogonUser probe as in the first branch, without the log line.
                        return LogonUserAPI();
                    }
                }
                else
                {
                    if (pinEnabled)
                    {
                        Log("PIN is enabled");
                        return true;
                    }
                    else if (willCheckNetworkShare)
                    {
                        Log("Checking via network share");
                        if (CanNetworkShareBeCreated() || AZUREJOINED)
                        {
                            return true;
                        }
                    }

                    Log("Unable to detect password accurately, defaulting to true");
                    return true;
                }
            }
            else
            {
                // A positive lockout threshold and no minimum length: PIN or share checks decide,
                // and otherwise the default is true.
                if (pinEnabled)
                {
                    return true;
                }
                else if (willCheckNetworkShare)
                {
                    Log("Checking via network share");
                    if (CanNetworkShareBeCreated() || AZUREJOINED)
                    {
                        return true;
                    }
                }

                Log("Unable to detect password accurately, defaulting to true");
                return true;
            }
        }


        /// <summary>
        /// Parses "net accounts" output by fixed line position: line 3 for the minimum length
        /// and line 5 for the lockout threshold. Output with fewer lines throws
        /// IndexOutOfRangeException, and that exception leaves Check.
        /// </summary>
        private static void GetAccountPolicyInfo()
        {
            Process process = new Process();

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.FileName = "cmd.exe";
            startInfo.Arguments = "/C net accounts";
            startInfo.CreateNoWindow = true;
            process.EnableRaisingEvents = true;
            process.StartInfo = startInfo;
            process.StartInfo.UseShellExecute = false;

            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.RedirectStandardOutput = true;

            process.Start();

            StreamReader err = process.StandardError;
            string output = process.StandardOutput.ReadToEnd();
            string error = err.ReadToEnd();
            process.WaitForExit();

            if (output.Length > 0)
            {
                // Trimming drops leading blank lines, so line counting starts at the first line of
                // text.
                output = output.Trim();

                int MIN_CHAR_LENGTH_LINE = 3;
                int LOCK_OUT_THRESHOLD_LINE = 5;

                // After splitting, index 3 is taken as the minimum length line and index 5 as the
                // lockout line. Each is split at ":" and the second piece is read; for example,
                // "5" after the colon gives a threshold of 5.
                string[] output_arr = output.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
                string minLengthLine = output_arr[MIN_CHAR_LENGTH_LINE];
                string thresholdLine = output_arr[LOCK_OUT_THRESHOLD_LINE];

                string[] minLengthLine_parts = minLengthLine.Split(new string[] { ":" }, StringSplitOptions.None);
                string[] thresholdLine_parts = thresholdLine.Split(new string[] { ":" }, StringSplitOptions.None);

                Regex regex = new Regex(@"\d+", RegexOptions.IgnoreCase);
                // The lockout threshold is taken from the first digit run, so text with no digits
                // ("Never") leaves it at 0.
                Match match = regex.Match(thresholdLine_parts[1].Trim());
                int THRESHOLD_COUNTER_VALUE = 0;
                if (match.Success)
                {
                    THRESHOLD_COUNTER_VALUE = Int32.Parse(match.ToString());
                }
                
                // Int32.Parse throws FormatException when the text after the colon is not a plain
                // number, and that exception also leaves Check.
                int MIN_PW_LEN = Int32.Parse(minLengthLine_parts[1].Trim());
                
                if (THRESHOLD_COUNTER_VALUE > 0)
                {
                    THRESHOLD_COUNTER = THRESHOLD_COUNTER_VALUE;
                }

                if(MIN_PW_LEN > 0)
                {
                    MIN_PW_LENGTH = MIN_PW_LEN;
                }
                
            }
        }

        private static bool NetInfoPasswordRequired()
        {
            Process process = new Process();

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.FileName = "cmd.exe";
            // The user name is quoted so that a name containing spaces stays one argument to net
            // user.
            startInfo.Arguments = "/C net user \"" + Environment.UserName + "\"";
            startInfo.CreateNoWindow = true;
            process.EnableRaisingEvents = true;
            process.StartInfo = startInfo;
            process.StartInfo.UseShellExecute = false;

            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.RedirectStandardOutput = true;

            process.Start();

            StreamReader err = process.StandardError;
            string output = process.StandardOutput.ReadToEnd();
            string error = err.ReadToEnd();
            process.WaitForExit();

            if (output.Length > 0)
            {
                output = output.Trim();

                int PASSWORD_REQUIRED_LINE = 11;
                string pattern = @"\s{2,}";

                string pwRequiredLine = output.Split(new string[] { Environment.NewLine }, StringSplitOptions.None)[PASSWORD_REQUIRED_LINE];

                string[] pwRequiredLine_parts = Regex.Split(pwRequiredLine, pattern, RegexOptions.IgnoreCase);

                foreach (string yes in Translations["yes"])
                {
                    // The value is lowercased before comparing, so "Yes" and "YES" both match
                    // "yes".
                    if(pwRequiredLine_parts[1].Trim().ToLowerInvariant() == yes)
                    {
                        return true;
                    }
                }

                return false;
            }

            return false;
        }

        /// <summary>
        /// Opens the PIN credential key for the OS family in the HKLM view and passes its subkey
        /// names, with the user's SID, to Util.SearchCheckPIN; only the string "1" counts as
        /// enabled. A missing key returns false. For an OS name containing neither "Windows 8" nor
        /// "Windows 10", it writes to stderr and ends the process with exit code 1. printToConsole
        /// echoes the raw search result.
        /// </summary>
        public static bool isPasswordPINEnabled(bool printToConsole)
        {
            bool Is64Bit = Environment.Is64BitOperatingSystem;
            string OSName = ComputerConfig.Info.GetOSName();
            string UserSID = Util.getUserSID();

            RegistryKey key;
            // Choosing the view by OS bitness means a 32-bit process on 64-bit Windows reads the
            // 64-bit view instead of the redirected WOW6432Node one.
            if (Is64Bit)
            {
                key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            }
            else
            {
                key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            }

            RegistryKey ngPinKey;
            Boolean win8 = OSName.Contains("Windows 8");
            Boolean win10 = OSName.Contains("Windows 10");
            string subkeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\LogonUI\NgcPin\Credentials";
            string subkeyPath8 = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\LogonUI\PINLogonEnrollment";

            if (win8 || win10)
            {
                // "Windows 8" also matches names such as "Windows 8.1", so those use the
                // enrollment key as well.
                if (win8)
                {
                    ngPinKey = key.OpenSubKey(subkeyPath8);
                    if(ngPinKey == null)
                    {
                        return false;
                    }
                    else
                    {
                        string enabled = Util.SearchCheckPIN(ngPinKey.GetSubKeyNames(), UserSID);
                        if(printToConsole)
                        {
                            Console.WriteLine(enabled);
                        }
                        return enabled == "1";
                    } 
                } else if (win10)
                {
                    ngPinKey = key.OpenSubKey(subkeyPath);
                    if(ngPinKey == null)
                    {
                        return false;
                    } else
                    {
                        string enabled = Util.SearchCheckPIN(ngPinKey.GetSubKeyNames(), UserSID);
                        if (printToConsole)
                        {
                            Console.WriteLine(enabled);
                        }
                        return enabled == "1";
                    }
                }

                return false;
                
            }
            else
            {
                Console.Error.WriteLine("Incompatible OS");
                Environment.Exit(1);
                return false;
            }
        }

        /// <summary>
        /// Attempts a logon for the current user name with an empty password and no domain. The
        /// last error must be read right after the call, before other P/Invoke calls can overwrite
        /// it. Any failure other than the one named below returns true, meaning a password is
        /// present.
        /// </summary>
        private static bool LogonUserAPI()
        {
            IntPtr tokenHandle;
            bool isLogonUserSuccessful = Detect_password.LogonUser(Environment.UserName, null, "", 2, 0, out tokenHandle);

            int logonUserErrorCode = Marshal.GetLastWin32Error();
            if (isLogonUserSuccessful || logonUserErrorCode == 1327)
            {
                return false; // if logonUser Succeeded, that means you don't have password (blank password) OR error 1327 jumped up, which refers to having no password
            } else
            {
                return true;
            }
        }

        /// <summary>
        /// Queries WMI Win32_UserAccount with a 5-second timeout and returns the PasswordRequired
        /// flag of the first account whose Name exactly equals the current user name; if none
        /// matches, it returns false. Any exception is recorded as a breadcrumb through
        /// Program.SentryClient, and the answer then comes from parsing "net user" output through
        /// NetInfoPasswordRequired. A null property makes the Boolean cast throw, which also lands
        /// in that fallback.
        /// </summary>
        private static bool isPasswordRequired()
        {
            try
            {
                string query = string.Format("SELECT * FROM Win32_UserAccount");
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
                searcher.Options.Timeout = new TimeSpan(0, 0, 5);

                foreach (ManagementObject account in searcher.Get())
                {
                    if (account["Name"] as string == Environment.UserName)
                    {
                        return (Boolean)account["PasswordRequired"];
                    }
                }

                return false;

            } catch(Exception e)
            {
                Program.SentryClient.AddBreadcrum("Detect Password", e.Message, "error");
                if(NetInfoPasswordRequired())
                {
                    return true;
                } else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Runs "net use" against this machine's own name as the current user and treats exit code
        /// 0 as success. It first notes whether an IPC$ connection to this machine already existed,
        /// and deletes it first when TERMINATE_IPC_EXISTING_CONNECTION is "true". The Exited
        /// handler deletes the new connection afterwards, unless one existed before and termination
        /// was not requested.
        /// </summary>
        private static bool CanNetworkShareBeCreated()
        {
            bool TERMINATE_IPC_EXISTING_CONNECTION = Environment.GetEnvironmentVariable("TERMINATE_IPC_EXISTING_CONNECTION") == "true";
            bool IPCExists = CheckIfIPCShareExists();
            if (TERMINATE_IPC_EXISTING_CONNECTION)
            {
                RemoveIPCConnection();
            }

            // If IPCExists, and TERMINATE_IPC_EXISTING_CONNECTION is not present, then we don't want to interrupt the existing IPC connection. (This part determines if we should remove a conn or not)
            string netArgs =
               "/C net use \\\\%COMPUTERNAME% \"/user:%USERNAME%\"";

            if(IS_DOMAIN && DOMAIN_NAME.Length > 0)
            {
                netArgs = "/C net use \\\\%COMPUTERNAME% \"/user:" + DOMAIN_NAME + "\\%USERNAME%\"";
            }
            Process process = new Process();

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.FileName = "cmd.exe";
            startInfo.Arguments = netArgs;
            startInfo.CreateNoWindow = true;
            process.EnableRaisingEvents = true;
            process.StartInfo = startInfo;
            process.StartInfo.UseShellExecute = false;

            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.RedirectStandardOutput = true;

                // Registered before Start; EnableRaisingEvents above is what makes Exited fire.
                // Example: if a connection existed before and the variable is not "true", the
                // handler leaves the connection alone.
                process.Exited += (object s, EventArgs e) =>
                {
                    if (!IPCExists || TERMINATE_IPC_EXISTING_CONNECTION)
                    {
                        RemoveIPCConnection();
                    }
                };

                process.Start();

            StreamReader err = process.StandardError;
            string output = process.StandardOutput.ReadToEnd();
            string error = err.ReadToEnd();
            process.WaitForExit();
            
            // Only exit code 0 counts as success; the output and error text are read but not
            // inspected.
            if (process.ExitCode == 0)
            {
                return true;
            } else
            {
                return false;
            }
        }

        /// <summary>
        /// Fetches the current user's level-4 account record from the server named in LOGONSERVER
        /// and copies it into NetUserInfo. A nonzero result or a marshaling exception leaves
        /// NetUserInfo and GOT_NET_INFO as they were, and exceptions are written to stderr.
        /// </summary>
        private static void GetNetInfo()
        {
            IntPtr BufPtr;
            if (NetUserGetInfo(Environment.GetEnvironmentVariable("LOGONSERVER"), Environment.UserName, 4, out BufPtr) == 0)
            {
                try
                {
                    NetUserInfo = (USER_INFO_4)Marshal.PtrToStructure(BufPtr, typeof(USER_INFO_4));
                    GOT_NET_INFO = true;
                } catch(Exception e)
                {
                    Console.Error.WriteLine(e);
                }
            }
        }

        /// <summary>
        /// True when the bad-password count has reached the lockout threshold, except when both are
        /// 0. Examples: count 3 with threshold 5 gives false, 5 with 5 gives true, 0 with 0 gives
        /// false, and 2 with 0 gives true. Check calls it only when THRESHOLD_COUNTER is 0, so
        /// there it is true exactly when any bad attempt is recorded.
        /// </summary>
        private static bool isThresholdReached()
        {
            UInt32 intentos = NetUserInfo.usri4_bad_pw_count;
            int threshold = THRESHOLD_COUNTER;
            bool hasntAttempted = intentos == 0 && threshold == 0;
            if (intentos >= threshold && !hasntAttempted)
            {
                return true;
            } else
            {
                return false;
            }
        }

        /// <summary>
        /// Re-reads the account policy and returns true for a minimum length of 8 or more, so
        /// exactly 8 counts. Because MIN_PW_LENGTH changes only when a positive value is parsed, a
        /// policy lowered to 0 after an earlier positive read still reports the old value. Parsing
        /// exceptions propagate to the caller.
        /// </summary>
        public static bool isGreaterThan8Chars()
        {
            GetAccountPolicyInfo();
            if(MIN_PW_LENGTH >= 8)
            {
                return true;
            } else
            {
                return false;
            }
        }


        /// <summary>
        /// Lists current connections with "net use" and looks for \\NAME\IPC$, taking NAME from the
        /// computername variable; the match is a case-sensitive substring test over the whole
        /// output.
        /// </summary>
        private static bool CheckIfIPCShareExists()
        {
            string netArgs = @"/C net use";
            string computerName = Environment.GetEnvironmentVariable("computername");
            Process process = new Process();

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.FileName = "cmd.exe";
            startInfo.Arguments = netArgs;
            startInfo.CreateNoWindow = true;
            process.EnableRaisingEvents = true;
            process.StartInfo = startInfo;
            process.StartInfo.UseShellExecute = false;

            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.RedirectStandardOutput = true;

            process.Start();

            StreamReader err = process.StandardError;
            string output = process.StandardOutput.ReadToEnd();
            string error = err.ReadToEnd();

            process.WaitForExit();
            int exitCode = process.ExitCode;
            if (output.Contains("\\\\" + computerName + "\\IPC$"))
            {
                return true;
            } else
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes this machine's IPC$ connection and logs success or a warning based on the exit
        /// code; a failure is only logged, never thrown.
        /// </summary>
        private static void RemoveIPCConnection()
        {
            string computerName = Environment.GetEnvironmentVariable("computername");

            string netArgs =
               @"/C net use \\" + computerName + "\\IPC$ /delete";

            Process process = new Process();

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.FileName = "cmd.exe";
            startInfo.Arguments = netArgs;
            startInfo.CreateNoWindow = true;
            process.EnableRaisingEvents = true;
            process.StartInfo = startInfo;
            process.StartInfo.UseShellExecute = false;

            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.RedirectStandardOutput = true;
            
            process.Start();

            StreamReader err = process.StandardError;
            string output = process.StandardOutput.ReadToEnd();
            string error = err.ReadToEnd();

            process.WaitForExit();
            int exitCode = process.ExitCode;
            if (exitCode == 0)
            {
                LogWriter.Write("IPC connection terminated", "log", "Exit: " + exitCode);
            } else
            {
                LogWriter.Write("Could not terminate existing IPC connection", "warn", "Exit: " + exitCode);
            }
        }

        /// <summary>
        /// Lists fingerprint units through the WinBio API; a null or empty list, or any exception,
        /// means no reader.
        /// </summary>
        public static bool CheckIfDeviceHasFingerprintReader()
        {
            try
            {
                WinBioNET.WinBioUnitSchema[] list = WinBioNET.WinBio.EnumBiometricUnits(WinBioNET.Enums.WinBioBiometricType.Fingerprint);
                if(list != null && list.Length != 0)
                {
                    return true;
                } else
                {
                    return false;
                }
            } catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads EnrolledFactors for the user's SID under the WinBio AccountInfo key. A missing key
        /// makes mainKey null, and the resulting exception, like any other here, yields false.
        /// Example: EnrolledFactors 0 gives false, and 2 gives true.
        /// </summary>
        public static bool IsFingerPrintRegistered()
        {
            try
            {
                bool Is64Bit = Environment.Is64BitOperatingSystem;
                string UserSID = Util.getUserSID();

                RegistryKey key;
                if (Is64Bit)
                {
                    key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                }
                else
                {
                    key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                }

                string subkey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\WinBio\AccountInfo\" + UserSID;
                using (RegistryKey mainKey = key.OpenSubKey(subkey))
                {
                    object EnrolledFactorsValue = mainKey.GetValue("EnrolledFactors");
                    if(EnrolledFactorsValue == null)
                    {
                        return false;
                    }
                    int EnrolledFactors = Convert.ToInt32(EnrolledFactorsValue);
                    if(EnrolledFactors > 0)
                    {
                        return true;
                    } else
                    {
                        return false;
                    }
                }

            } catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Needs two things: a PnP device of class USB, SmartCard or SoftwareDevice whose name or
        /// instance id contains a listed vendor, and a Microsoft.BioEnrollment entry with a Mixed
        /// value under the current user's CommitHistory key. Disabled PowerShell, empty output, any
        /// error text or a missing registry key all give false.
        /// </summary>
        public static bool IsComputerUsingSmartCard()
        {
            string SmartCardCheckCommand = "Get-PnpDevice -Class \"USB\", \"SmartCard\", \"SoftwareDevice\" | Select-Object Status,Class,FriendlyName,InstanceId | ConvertTo-Json";
            if (Util.IsPowershellEnabled())
            {
                string output = "";
                string error = "";

                Util.ExecutePowerShellCommand(SmartCardCheckCommand, out output, out error);
                bool result = false;

                // Any stderr text, even alongside valid output, skips the device scan.
                if (output.Length > 0 && error.Length <=0)
                {
                    PNP_Device[] devices = null;
                    try
                    {
                        // Only JsonSerializationException is caught here; when it is thrown,
                        // result stays false and the registry check is skipped.
                        devices = JsonConvert.DeserializeObject<PNP_Device[]>(output);

                        // The scan does not stop at the first match; result only ever changes from
                        // false to true.
                        foreach(PNP_Device device in devices)
                        {
                            foreach (string deviceName in SMART_CARD_DEVICES)
                            {
                                // Matching is a case-sensitive substring test on either the
                                // friendly name or the instance id; either may be missing.
                                if(device.FriendlyName?.Contains(deviceName) == true || device.InstanceId?.Contains(deviceName) == true)
                                {
                                    result = true;
                                }
                            }
                        }
                    } catch (JsonSerializationException json_e)
                    {
                        LogWriter.Write("Unable to parse JSON");
                        LogWriter.Write(json_e.StackTrace);
                    }

                    if (result)
                    {
                        RegistryKey key;
                        if (Environment.Is64BitOperatingSystem)
                        {
                            key = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                        }
                        else
                        {
                            key = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);
                        }

                        RegistryKey mainKey = key.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\HostActivityManager\CommitHistory");
                        if(mainKey == null)
                        {
                            return false;
                        }

                        string[] childKeys = mainKey.GetSubKeyNames();

                        // Only the first subkey containing Microsoft.BioEnrollment is examined,
                        // and whether it has a Mixed value decides the result.
                        foreach (string childKey in childKeys)
                        {
                            if (childKey.Contains("Microsoft.BioEnrollment"))
                            {
                                object mixed = mainKey.OpenSubKey(childKey).GetValue("Mixed");
                                if (mixed == null)
                                {
                                    LogWriter.Write("\"Microsoft.BioEnrollment\" sub key exists but \"Mixed\" value does not");
                                    return false;
                                }
                                else
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Compares the current Windows identity's AuthenticationType against AuthenticationTypes.
        /// Array.IndexOf uses ordinal string equality, so the same name in a different letter case
        /// does not match.
        /// </summary>
        private static bool IsUsingPasswordLessAuthentication()
        {
            WindowsIdentity wi = WindowsIdentity.GetCurrent();
            IIdentity ii = new WindowsPrincipal(wi).Identity;
            string authType = ii.AuthenticationType;

            if (Array.IndexOf(AuthenticationTypes, authType) >= 0)
            {
                return true;
            } else
            {
                return false;
            }
        }
    }
}
