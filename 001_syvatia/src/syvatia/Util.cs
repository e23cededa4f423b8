/*
 * Gathers Windows machine and user facts for a command-line agent and prints most answers to
 * standard output as short codes such as "1", "0", "0 -2" or "0 -4" for the caller to read back.
 * Checks read the registry (autoplay policy, proxy, Defender real-time monitoring, service start
 * types), query WMI for process owners, or run cmd.exe, net and powershell.exe and parse what they
 * print. Other methods look after the installed app: swapping in an updater whose SHA-256 hash
 * matches, launching an update executable, starting the app once a lock file appears, copying a
 * new service binary with retries, and uninstalling through a copy of itself in the temp folder.
 * Static fields carry state between calls: the registry search leaves its findings in GPO_result
 * and GPO_value_exists, getUserSID caches its answer in USER_SID, and RestartElectronApp sets the
 * lock file path and the retry counter that CheckLockFile then uses.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace syvatia
{
    using System;
    using System.Drawing;
    using System.Management;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography.X509Certificates;
    using System.IO;
    using System.Text;
    using System.Windows.Forms;
    using System.ServiceProcess;
    using System.Security.Principal;
    using System.Reflection;
    using System.Security.Cryptography;
    using Microsoft.Win32;
    using Microsoft.VisualBasic.Devices;
    using System.Security.AccessControl;
    using System.DirectoryServices.AccountManagement;
    using System.DirectoryServices.ActiveDirectory;
    using SolsaVik.Shared;

    /// <summary>
    /// Every member is static, so the fields below keep their values for the whole life of the
    /// process and are shared by all callers and threads without any locking.
    /// </summary>
    public class Util
    {
        /// <summary>
        /// Fills a LASTINPUTINFO whose cbSize must be set before the call; GetIdleTime does this
        /// and then reads dwTime.
        /// </summary>
        [DllImport("User32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);
        /// <summary>
        /// Called with a null buffer, it returns the buffer size needed including the terminating
        /// null; WindowsDirectory relies on this to size its buffer.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern uint GetWindowsDirectory(
            StringBuilder lpBuffer, uint uSize);


        /// <summary>
        /// The search only writes this when it finds a non-null value, so a result from an earlier
        /// search stays here until a caller resets it.
        /// </summary>
        public static string GPO_result = "";
        /// <summary>
        /// Set to true when a matching value name is seen; nothing in the search sets it back to
        /// false.
        /// </summary>
        public static bool GPO_value_exists = false;
        private static bool Iterating = false;
        /// <summary>
        /// Cache for getUserSID; an empty string means no SID has been resolved yet.
        /// </summary>
        public static string USER_SID = "";
        /// <summary>
        /// Set by RestartElectronApp before the CheckLockFile thread starts; CheckLockFile polls
        /// for this path.
        /// </summary>
        private static string RESTART_LOCK_FILE = "";
        /// <summary>
        /// Counts the one-second waits in CheckLockFile, which gives up once it passes 20; it is
        /// never reset, so a second restart in the same process starts from the old count.
        /// </summary>
        private static int RestartIndex = 0;


        /// <summary>
        /// Depth-first walk of every subkey under SubKey. A subkey whose name equals targetKey is
        /// inspected for targetValue and not descended into, and every other subkey is searched
        /// recursively. Each match found anywhere overwrites GPO_result, so when two keys named
        /// targetKey both hold the value, the one enumerated last wins.
        /// </summary>
        public static void IterateRegKeys(RegistryKey SubKey, string targetKey, string targetValue)
        {
            // A missing key, at the top or below it, has nothing to search.
            if (SubKey == null) return;
            Iterating = true;
            // The name comparison below is ordinal and case-sensitive, so a key whose name differs
            // from targetKey only in case is searched through, not matched.
            foreach (string registryKey in SubKey.GetSubKeyNames())
            {
                if (registryKey == targetKey)
                {
                    using (RegistryKey k = SubKey.OpenSubKey(registryKey))
                    {
                        // GetValue looks up the exact name and returns null when it is absent, so
                        // a value stored under a name with trailing line breaks sets
                        // GPO_value_exists below but leaves GPO_result unchanged.
                        var value = k.GetValue(targetValue);
                        foreach (var name in k.GetValueNames())
                        {
                            // Trailing CR and LF are stripped before comparing, so a value named
                            // targetValue followed by "\r\n" still counts as existing.
                            if (name.TrimEnd(new char[] { '\r', '\n' }) == targetValue)
                            {
                                GPO_value_exists = true;
                            }
                        }
                        if (value != null)
                        {
                            GPO_result = value.ToString();
                        }
                    }
                }
                else
                {
                    // A subkey that cannot be opened comes back null, and the null check at the
                    // top of the recursive call ends that branch.
                    using (RegistryKey k = SubKey.OpenSubKey(registryKey))
                    {
                        IterateRegKeys(k, targetKey, targetValue);
                    }
                }
            }
        }
        /// <summary>
        /// Uses the "desktop-edition-GP" entry of paths_HKCU as a triple: subkey path, value name,
        /// and text to look for. It prints "0 -4" when the key is missing, "1" when the value text
        /// contains the expected text, and "0" otherwise. The dictionary must hold that entry, or
        /// the lookup throws.
        /// </summary>
        public static void CheckAutoplay_currentUser(Dictionary<string, string[]> paths_HKCU, RegistryKey HKCU)
        {
            RegistryKey AutoRun = HKCU.OpenSubKey(paths_HKCU["desktop-edition-GP"][0]);
            if (AutoRun == null)
            {
                Console.WriteLine("0 -4");
            }
            else
            {
                // Convert.ToString gives an empty string for a missing value, so a missing value
                // prints "0", not the "0 -4" used for a missing key.
                var autoRunSetting = Convert.ToString(AutoRun.GetValue(paths_HKCU["desktop-edition-GP"][1]));
                // This is an ordinal substring test, not equality: an expected text "1" also
                // matches a stored "10".
                if (autoRunSetting.Contains(paths_HKCU["desktop-edition-GP"][2]))
                {
                    Program.SentryClient.AddBreadcrum("CHECK", "Autoplay is enabled via GPO", "info");
                    Console.WriteLine("1");
                }
                else
                {
                    Program.SentryClient.AddBreadcrum("CHECK", "Autoplay is disabled via GPO", "info");
                    Console.WriteLine("0");
                }
            }
            // The null-conditional call covers the case where the key never opened.
            AutoRun?.Dispose();
        }

        /// <summary>
        /// Reads the "override" entry of paths_HKCU with the same triple layout as
        /// CheckAutoplay_currentUser. A missing key and a missing value both end in the "0 -2"
        /// branch because the key is dereferenced with ?.
        /// </summary>
        public static void CheckAutoplay_override(Dictionary<string, string[]> paths_HKCU, RegistryKey HKCU)
        {
            RegistryKey AutoRun = HKCU.OpenSubKey(paths_HKCU["override"][0]);
            var drive_type = AutoRun?.GetValue(paths_HKCU["override"][1]);
            if (drive_type == null)
            {
                // "0 -2" reports that the override value (or its key) is absent.
                Console.WriteLine("0 -2");
            }
            else
            {
                // A DWORD value converts to its decimal text, so the substring test runs against
                // that text; for example, a stored 145 is tested as "145".
                if (drive_type.ToString().Contains(paths_HKCU["override"][2]))
                {
                    Console.WriteLine("1");
                }
                else
                {
                    Console.WriteLine("0");
                }
            }
            AutoRun?.Dispose();
        }


        /// <summary>
        /// Shows a tray balloon and then blocks in a message loop until the user clicks or closes
        /// it. Both handlers end the process, so once Application.Run is reached, control never
        /// returns to the caller. A click prints "1" and a close prints "0".
        /// </summary>
        public static void ShowNotification(string notificationAction = "", string notificationMessage = "")
        {
            //Check if the input was seen by the user clicking the balloon
            bool userInput = false;
            // Nothing is shown only when both texts are null; the default empty strings, or a
            // single null, still show a balloon.
            if (notificationAction == null && notificationMessage == null) return;

            //Instantiate the icon tray 
            NotifyIcon notifyIcon = new NotifyIcon(new System.ComponentModel.Container())
            {
                BalloonTipIcon = ToolTipIcon.Info,
                BalloonTipText = notificationMessage,
                BalloonTipTitle = notificationAction,
                //Load embedded resource icon.ico
                Icon = new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("syvatia.icon.ico"), 40, 40),
                Text = "SolsaVik notification",
                Visible = true
            };

            //Create balloon tip
            notifyIcon.ShowBalloonTip(10);


            // The handlers are attached after ShowBalloonTip but still fire, because balloon
            // events are raised only from the message loop started at the end of this method.
            notifyIcon.BalloonTipClicked += (sender, e) =>
            {
                userInput = true;
                // Returning a success since the user clicked on the notification 
                Console.WriteLine("1");
                // Exiting from inside the handler is what ends Application.Run, which has no form
                // whose closing would stop the loop.
                Environment.Exit(0);
            };
            notifyIcon.BalloonTipClosed += (sender, e) =>
            {
                // userInput keeps a close event that follows a click from printing a second
                // answer.
                if (!userInput)
                {
                    //Return false if the notification was closed using the 'X' button
                    Console.WriteLine("0");
                }
                Environment.Exit(0);
            };

            //Manually Setting up message loop so we can force exit is a buggy issue ...
            Application.Run();
        }
        /// <summary>
        /// Only "arch" is recognized, and it reports the bitness of Windows, not of the processor:
        /// a 64-bit CPU running 32-bit Windows gives "x86". Any other prop gives "".
        /// </summary>
        public static string getCPU(string prop)
        {
            if (prop == "arch")
            {
                if (Environment.Is64BitOperatingSystem)
                    return "x64";
                else
                    return "x86";
            }

            return "";
        }
        /// <summary>
        /// Returns the cached SID if there is one; otherwise it translates the current user name to
        /// a SID. If that throws, it takes the owner SID of an explorer.exe process through WMI. A
        /// SID is cached only when one of these lookups returns it, and an empty string is returned
        /// when all of them fail.
        /// </summary>
        public static string getUserSID()
        {
            if (USER_SID.Length > 0) return USER_SID;

            string SID = String.Empty;
            string username = String.Empty;

            try
            {
                // Translate throws when the account name cannot be mapped, which sends control
                // into the WMI branch below.
                NTAccount f = new NTAccount(Environment.UserName);
                SecurityIdentifier s = (SecurityIdentifier)f.Translate(typeof(SecurityIdentifier));
                SID = s.ToString();
                USER_SID = SID;
                return SID;
            }
            catch (Exception ex)
            {
                try
                {
                    //Method is used in case this application is running under the SYSTEM ACCOUNT (Impersonation)
                    //Query to get the username of the owner of the explorer process
                    ObjectQuery query = new ObjectQuery("Select * from Win32_Process Where Caption = 'explorer.exe'");
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
                    // Each call to searcher.Get() runs the WMI query again, so the process list is
                    // queried once for the count and once for the loop.
                    if (searcher.Get().Count > 0)
                    {
                        // The loop returns during its first pass, so only the first explorer.exe
                        // WMI lists is used; with several users signed in, that is whichever
                        // session WMI returns first.
                        foreach (ManagementObject mo in searcher.Get())
                        {
                            string[] OwnerReturnVal = new string[2];
                            mo.InvokeMethod("GetOwner", OwnerReturnVal);
                            username = (string)mo["Name"];

                            //Set empty string array to use for holding the owner SID string value 
                            string[] SidOwner = new string[1];

                            if (SidOwner != null)
                            {
                                // GetOwnerSid writes the SID string into the single slot of the
                                // array passed as its out parameter.
                                mo.InvokeMethod("GetOwnerSid", SidOwner);
                                SID = SidOwner[0];
                                USER_SID = SID;
                                return SID;
                            }
                            else
                                return SID;
                        }
                    }
                    else
                        return SID;
                }
                catch
                {
                    // The exception logged is the one from the name translation, not the one from
                    // the WMI fallback.
                    Program.SentryClient.LogError(ex);
                    return SID;
                }
            }
            return SID;
        }
        /// <summary>
        /// Accepts 32 hex digits grouped 8-4-4-4-12 with an optional brace at either end, for
        /// example "01234567-89ab-cdef-0123-456789abcdef" or the same text wrapped in braces. The
        /// braces are optional independently, so a single leading or trailing brace also matches.
        /// Null gives false.
        /// </summary>
        public static bool IsGUID(string expression)
        {
            if (expression != null)
            {
                Regex guidRegEx = new Regex(@"^(\{{0,1}([0-9a-fA-F]){8}-([0-9a-fA-F]){4}-([0-9a-fA-F]){4}-([0-9a-fA-F]){4}-([0-9a-fA-F]){12}\}{0,1})$");


                return guidRegEx.IsMatch(expression);
            }

            return false;
        }
        /// <summary>
        /// Combines the service's Start value from the registry with its live status. A service
        /// that is not installed has no key, so it defaults to disabled, and its status query
        /// fails, so it counts as not running.
        /// </summary>
        public static ServiceResult checkService(string serviceName)
        {
            RegistryKey serviceKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\services\" + serviceName);
            // Start values are 0 boot, 1 system, 2 automatic, 3 manual and 4 disabled, so anything
            // up to 3 counts as enabled below; a service that is not installed counts as disabled.
            int startValue = (int)(serviceKey?.GetValue("Start") ?? 4);
            bool isEnabled = false;
            bool isRunning = false;

            try
            {
                using (ServiceController sc = new ServiceController(serviceName))
                {
                    // Only Running counts; a service that is starting, stopping or paused is
                    // reported as not running.
                    if (sc.Status == ServiceControllerStatus.Running)
                    {
                        isRunning = true;
                    }
                }
            }
            catch (ArgumentException)
            {
                isRunning = false;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                isRunning = false;
            }
            catch (Exception ex)
            {
                isRunning = false;
                // Any exception other than the two above is also recorded as a breadcrumb with the
                // error reporter.
                Program.SentryClient.AddBreadcrum("Util", ex.Message, "error");
            }

            //(2=automatic,3=manual,4=disabled)
            if (startValue <= 3)
            {
                isEnabled = true;
            }

            ServiceResult result = new ServiceResult();
            result.isRunning = isRunning;
            result.isEnabled = isEnabled;
            // The key is disposed here, after the Start value was read at the top.
            serviceKey?.Dispose();
            return result;
        }
        /// <summary>
        /// Receives the minimum password length text from passwordComplexityPolicyApplied. It runs
        /// "net use" against this computer's own share name for the current user and counts any
        /// text on standard error as an error. It prints "0" for length "0" with an error, "1" or
        /// "0" for an error depending on whether the length is above 1, and "1" whenever there is
        /// no error. For example, "8" with an error prints "1", "1" with an error prints "0", and
        /// "0" with no error prints "1".
        /// </summary>
        public static void ProcessFallback(string minimuimPasswordlength)
        {
            //To check password policy
            bool isDomainJoined = ComputerConfig.Networking.IsPartOfDomain(false);

            Process p = new Process();
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.FileName = "cmd.exe";
            // No password is passed; only whether the command writes to standard error is used
            // below.
            startInfo.Arguments = @"/C net use \\" + Environment.GetEnvironmentVariable("COMPUTERNAME") + "  " + "\"" + "/user:" + Environment.UserName + "\"";
            startInfo.CreateNoWindow = true;
            p.EnableRaisingEvents = true;
            p.StartInfo = startInfo;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.RedirectStandardOutput = true;
            p.Start();

            StreamReader stdErr = p.StandardError;

            string stdOutput = p.StandardOutput.ReadToEnd();
            string stdErrOutput = stdErr.ReadToEnd();

            // Both streams have already been read to the end, so this wait only collects the exit.
            p.WaitForExit();

            bool errorOccured = false;
            // Any stderr text counts as an error, whatever the exit code.
            if (stdErrOutput.Length > 0) { errorOccured = true; }

            // The domain-joined and non-joined branches print the same "0"; the domain flag does
            // not change the outcome.
            if ((isDomainJoined) && (minimuimPasswordlength == "0") && (errorOccured))
            {
                Console.WriteLine("0");
                return;
            }
            else if ((!isDomainJoined) && (minimuimPasswordlength == "0") && (errorOccured))
            {
                Console.WriteLine("0");
                return;
            }
            else if (errorOccured)
            {
                // Int32.Parse throws on non-numeric text, so a length field such as a word instead
                // of a number ends this method with an exception.
                if (Int32.Parse(minimuimPasswordlength) > 1)
                {
                    Console.WriteLine("1");
                    return;
                }
                else
                {
                    Console.WriteLine("0");
                    return;
                }
            }
            else
            {
                Console.WriteLine("1");
                return;
            }
        }
        /// <summary>
        /// Opens HKCU in the registry view that matches the OS bitness and prints the ProxyServer
        /// value. When the key or value is missing, Console.WriteLine receives null and prints an
        /// empty line.
        /// </summary>
        public static void QuerySystemProxy()
        {
            RegistryKey HKCU;
            if (Environment.Is64BitOperatingSystem)
            {
                HKCU = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);

            }
            else
            {
                HKCU = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);
            }

            string InternetSettingsPath = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
            string ProxyServerSetting = "ProxyServer";
            RegistryKey r_IS = HKCU.OpenSubKey(InternetSettingsPath);
            Console.WriteLine(r_IS?.GetValue(ProxyServerSetting));
        }
        /// <summary>
        /// Looks up processes by exact image name through WMI and returns the first string GetOwner
        /// fills for the first process where the call succeeds. It returns "" when no process
        /// matches or no owner can be read.
        /// </summary>
        public static string GetProcessOwner(string processName)
        {
            // find the process
            string safeName = (processName ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
            // Backslashes and double quotes were escaped above, so the name stays inside the
            // double-quoted WQL string literal.
            var query = "Select * from Win32_Process Where Name = \"" + safeName + "\"";
            var searcher = new ManagementObjectSearcher(query);

            foreach (ManagementObject obj in searcher.Get())
            {
                string[] s = new string[2] { string.Empty, string.Empty };
                // GetOwner returns 0 on success; any other code, such as a denied access, moves on
                // to the next process with that name.
                int returnVal = Convert.ToInt32(obj.InvokeMethod("GetOwner", s));

                if (returnVal == 0)
                {
                    // return DOMAIN\user
                    return s[0];
                }
            }

            return "";
        }
        /// <summary>
        /// Picks a domain context when the computer is joined to a domain and a domain controller
        /// answers, and the local machine otherwise. It then reports whether any authorization
        /// group of the user matches one of four well-known administrator SIDs. A user that cannot
        /// be found gives false.
        /// </summary>
        public static bool IsAdministrator(string username)
        {
            PrincipalContext principalContext;
            try
            {
                // Throws ActiveDirectoryObjectNotFoundException on a computer that is not
                // domain-joined, which selects the machine context below.
                Domain.GetComputerDomain();
                try
                {
                    principalContext = new PrincipalContext(ContextType.Domain);
                }
                catch (PrincipalServerDownException)
                {
                    // With the domain controller unreachable, only local accounts can be found, so
                    // a domain user gives false here.
                    principalContext = new PrincipalContext(ContextType.Machine);
                }
            }
            catch (ActiveDirectoryObjectNotFoundException)
            {
                principalContext = new PrincipalContext(ContextType.Machine);
            }

            UserPrincipal userPrincipal = UserPrincipal.FindByIdentity(principalContext, username);
            if (userPrincipal != null)
            {
                // GetAuthorizationGroups includes groups reached through nested membership, so
                // membership through another group also counts; Any stops at the first match.
                return userPrincipal.GetAuthorizationGroups().Any(principal =>
                    principal.Sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid) ||
                    principal.Sid.IsWellKnown(WellKnownSidType.AccountDomainAdminsSid) ||
                    principal.Sid.IsWellKnown(WellKnownSidType.AccountAdministratorSid) ||
                    principal.Sid.IsWellKnown(WellKnownSidType.AccountEnterpriseAdminsSid)
                );
            }
            return false;
        }
        /// <summary>
        /// Prints the ServiceManager status and startup type on one line, separated by " : ".
        /// </summary>
        public static void GetServiceDetails()
        {
            ServiceManager serviceManager = new ServiceManager();
            var run = serviceManager.CheckStatus();
            var startup = serviceManager.StartupType();
            Console.WriteLine(run + " : " + startup);
        }
        /// <summary>
        /// Returns "1" if userSID equals one of subKeys exactly (ordinal, case-sensitive), and "0"
        /// otherwise, including for an empty array.
        /// </summary>
        public static string SearchCheckPIN(string[] subKeys, string userSID)
        {
            string value = "0";
            for (int key = 0; key < subKeys.Length; key++)
            {
                if (subKeys[key] == userSID)
                {
                    value = "1";
                    break;
                }
            }
            return value;
        }
        /// <summary>
        /// Returns the creation date of a file or directory in local time as year, month and day
        /// digits, or "" for a missing or unusable path. Month 3 and day 5 become "03" and "05", so
        /// the result is the four-digit year followed by "0305".
        /// </summary>
        public static string getDateFromPath(string filepath)
        {
            try
            {
                // The result is discarded; the call only validates the path syntax, and invalid
                // paths throw into the catch blocks below.
                Path.GetFullPath(filepath);
                // A missing path would give the file-time epoch, 1 January 1601.
                if (!File.Exists(filepath) && !Directory.Exists(filepath)) return "";
                DateTime dateFile = File.GetCreationTime(filepath);
                string year = dateFile.Year.ToString();
                string month = dateFile.Month.ToString();
                string day = dateFile.Day.ToString();

                // Single-digit months and days are padded so the result always has eight
                // characters for a four-digit year.
                if (month.Length == 1) { month = "0" + month; }
                if (day.Length == 1) { day = "0" + day; }
                return year + month + day;
            }
            catch (ArgumentException)
            {
                return "";
            }
            catch (PathTooLongException)
            {
                return "";
            }
            catch (System.Security.SecurityException)
            {
                return "";
            }
            catch (UnauthorizedAccessException)
            {
                return "";
            }
            catch (Exception ex)
            {
                // Any other failure, such as an unsupported path format, is recorded with the
                // error reporter and also yields "".
                Program.SentryClient.AddBreadcrum("Util", ex.Message, "error");
                return "";
            }
        }
        /// <summary>
        /// Exports every certificate from six stores of the current user and the local machine into
        /// one PEM file at savePath. Duplicates across stores are written once. If the file cannot
        /// be written, the bundle is printed to standard output instead.
        /// </summary>
        public static void ImportCACerts(string savePath)
        {
            List<string> list = new List<string>();
            var stores = new[]
            {
                new X509Store(StoreName.AuthRoot, StoreLocation.CurrentUser),
                new X509Store(StoreName.Root, StoreLocation.LocalMachine),
                new X509Store(StoreName.TrustedPublisher, StoreLocation.LocalMachine),
                new X509Store(StoreName.TrustedPeople, StoreLocation.LocalMachine),
                new X509Store(StoreName.My, StoreLocation.CurrentUser),
                new X509Store(StoreName.CertificateAuthority, StoreLocation.LocalMachine)
            };

            // InsertLineBreaks wraps the base64 text every 76 characters. Each block ends with a
            // newline, and WriteLine adds another, so the file has a blank line between
            // certificates.
            Func<X509Certificate2, string> makePEMString = (cert) =>
            {

                StringBuilder builder = new StringBuilder();
                builder.AppendLine("-----BEGIN CERTIFICATE-----");
                builder.AppendLine(Convert.ToBase64String(cert.GetRawCertData(), Base64FormattingOptions.InsertLineBreaks));
                builder.AppendLine("-----END CERTIFICATE-----");
                return builder.ToString();
            };


            foreach (var item in stores)
            {
                // This runs outside any try, so a store that cannot be opened throws and stops the
                // whole export.
                item.Open(OpenFlags.ReadOnly);


                foreach (X509Certificate2 certificate in item.Certificates)
                {
                    list.Add(makePEMString(certificate));
                }
            }

            // Duplicates are found by comparing the PEM text, so the same certificate in two
            // stores is written only once.
            List<string> uniqueCerts = list.Distinct().ToList();

            // Path.GetDirectoryName is empty for a bare file name, so savePath must include a
            // directory part. An existing directory is left as it is.
            if (!File.Exists(savePath))
                Directory.CreateDirectory(Path.GetDirectoryName(savePath));

            // Write the collected CAs to the save path
            try
            {
                // FileMode.Create truncates an existing file, so each export replaces the previous
                // bundle.
                using (FileStream flstr = new FileStream(Path.Combine(savePath), FileMode.Create, FileAccess.Write))
                using (StreamWriter writer = new StreamWriter(flstr))
                {
                    foreach (var cert in uniqueCerts)
                    {
                        writer.WriteLine(cert);
                    }
                }
            }
            catch (Exception e)
            {
                // The error is recorded with the error reporter, and the same text then goes to
                // standard output so the caller still receives the certificates.
                Program.SentryClient.LogError(e);
                foreach (var cert in uniqueCerts)
                {
                    Console.WriteLine(cert);
                }
            }
        }

        /// <summary>
        /// Returns the milliseconds since the last keyboard or mouse input. Both tick counts are
        /// masked to 31 bits and the difference is masked again, so the result stays correct across
        /// a wrap. For example, a masked now of 100 and a last input of 2147483000 give 748.
        /// </summary>
        public static int GetIdleTime()
        {
            LASTINPUTINFO LastUserAction = new LASTINPUTINFO();
            // The API rejects the structure unless cbSize holds its own size.
            LastUserAction.cbSize = (uint)Marshal.SizeOf(LastUserAction);
            GetLastInputInfo(ref LastUserAction);
            return ((Environment.TickCount & int.MaxValue) - ((int)LastUserAction.dwTime & int.MaxValue) & int.MaxValue);
        }

        /// <summary>
        /// Runs "net accounts" and takes the text after the first colon on the fourth output line
        /// as the minimum password length, then hands it to ProcessFallback, which prints the
        /// answer. Standard error from net is echoed to this process's error stream.
        /// </summary>
        public static void passwordComplexityPolicyApplied()
        {
            Process p = new Process();
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.FileName = "cmd.exe";
            startInfo.Arguments = @"/C net accounts";
            startInfo.CreateNoWindow = true;
            p.EnableRaisingEvents = true;
            p.StartInfo = startInfo;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.RedirectStandardOutput = true;
            p.Start();

            StreamReader stdErr = p.StandardError;

            string stdOutput = p.StandardOutput.ReadToEnd();
            string stdErrOutput = stdErr.ReadToEnd();

            p.WaitForExit();

            if (stdOutput.Length > 0)
            {
                // Trim drops leading blank lines, so the fixed index counts from the first line of
                // text.
                stdOutput = stdOutput.Trim();
                //split by new line and trim results
                var results = stdOutput.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
                int rIndex = 3; //minimum password length is the 4th item from the result e.g Minimum password length (8)

                // Splitting on ":" and trimming turns a line such as "Minimum password length:
                // 8" into "8".
                var r_pwdPolicy = results[rIndex].Split(new string[] { ":" }, StringSplitOptions.None);

                ProcessFallback(r_pwdPolicy[1].Trim());
            }


            //Handle the stderr output (if any)
            if (stdErrOutput.Length > 0) { Console.Error.WriteLine(stdErrOutput); }
        }
        /// <summary>
        /// Reads DisableAutoplay under the user's hive in HKEY_USERS and returns true only when its
        /// text is "1". Going through HKEY_USERS with the SID lets a process running as another
        /// account read this user's settings while the hive is loaded. A missing SID, key or value
        /// gives false, and exceptions are logged and give false.
        /// </summary>
        public static bool IsSIDAutoplaySettingEnabled()
        {
            string userSID = getUserSID();
            if (userSID.Length <= 0) return false;

            try
            {
                using (RegistryKey key = Microsoft.Win32.Registry.Users.OpenSubKey(userSID + "\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\AutoplayHandlers"))
                {
                    if (key == null) return false;
                    var DisableAutoplay = key.GetValue("DisableAutoplay");

                    if (DisableAutoplay == null)
                        return false;

                    else
                    {
                        return DisableAutoplay.ToString() == "1";
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Write(@"IsSIDAutoplaySettingEnabled() : " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Acts only when the entry assembly runs from a path containing "AppData". It reads the
        /// version and channel from a folder such as "app-1.2.3-stable", builds the channel's
        /// update address plus "/update/win32/" plus the version, and launches the update
        /// executable. Each part of the version is a single digit, so "app-1.10.0-stable" does not
        /// match and nothing is launched.
        /// </summary>
        public static void checkElectronUpdate()
        {
            string currentLocation = Assembly.GetEntryAssembly().Location;
            // This regex is case-sensitive, so a path with "appdata" in lower case is treated as
            // not updatable.
            Regex isAnUpdatable = new Regex(@"(AppData)");
            Match _match = isAnUpdatable.Match(currentLocation);
            var updateEXE = Path.Combine(
                    Environment.GetEnvironmentVariable("USERPROFILE") + @"\AppData\Local\SolsaVik",
                    "Update.exe");
            string URL = "";

            //Check if the software is installed as an upgradable version
            Dictionary<string, string> servers = new Dictionary<string, string>
            {
                { "alpha", "https://update-staging.example" },
                { "stable", "https://update.example" }
            };
            if (_match.Success)
            {
                string pattern = @"app-(\d\.\d\.\d)-([a-zA-Z]+)";
                string releaseType = "alpha";
                Match matches = Regex.Match(currentLocation, pattern, RegexOptions.IgnoreCase);
                if (matches.Success)
                {
                    pattern = matches.Groups[1].ToString();
                    // The pattern matches case-insensitively, but the key lookup is
                    // case-sensitive, so "app-1.2.3-Stable" falls back to the "alpha" server.
                    if (servers.ContainsKey(matches.Groups[2].ToString()))
                    {
                        releaseType = matches.Groups[2].ToString();
                    }

                    URL = servers[releaseType] + "/update/win32/" + pattern;
                    LaunchSquirrelUpdateEXE(updateEXE, URL);
                }
            }

        }
        /// <summary>
        /// Starts the update executable hidden with "--update=" and the URL, and returns without
        /// waiting. A missing executable makes Start throw to the caller.
        /// </summary>
        private static void LaunchSquirrelUpdateEXE(string updateEXE, string updateURL)
        {
            Program.SentryClient.AddBreadcrum("Util", "Launching Squirrel update EXE. \"" + updateEXE + "\" \"" + updateURL + "\"", "info");
            Process p = new Process();
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.FileName = updateEXE;
            startInfo.Arguments = "--update=" + updateURL;
            startInfo.CreateNoWindow = true;
            p.EnableRaisingEvents = true;
            p.StartInfo = startInfo;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.RedirectStandardOutput = true;
            p.Start();
            return;
        }

        /// <summary>
        /// Prints total and available physical memory in bytes, one "Key=Value" line each.
        /// </summary>
        public static void MemoryStats()
        {
            Dictionary<string, ulong> memInfo = new Dictionary<string, ulong>();

            memInfo.Add("TotalPhysicalMemory", new ComputerInfo().TotalPhysicalMemory);
            memInfo.Add("FreePhysicalMemory", new ComputerInfo().AvailablePhysicalMemory);

            foreach (KeyValuePair<string, ulong> entry in memInfo)
            {
                Console.WriteLine($"{entry.Key}={entry.Value}");
            }
        }

        /// <summary>
        /// Returns the path of the app executable in the last "app-*" folder by text order, or ""
        /// when the folder or its subfolders are missing. The order is by string, not by version:
        /// "app-1.10.0" sorts before "app-1.9.0", so the 1.9.0 folder is returned. The file itself
        /// is not checked for existence.
        /// </summary>
        private static string FindLatestSquirrelApp()
        {
            string loc = Environment.GetEnvironmentVariable("USERPROFILE") + @"\AppData\Local\SolsaVik";
            if (!Directory.Exists(loc))
                return "";

            var subs = Directory.GetDirectories(loc, @"app-*");
            if (subs.Length == 0) return "";
            Array.Sort(subs, StringComparer.InvariantCulture);

            return subs.Last() + @"\CyberSmart.exe";
        }

        /// <summary>
        /// Finds the install folder, first under Program Files (x86) on 64-bit Windows and
        /// otherwise under the newest per-user app folder. It hashes the pending ".update" updater
        /// with SHA-256 and, if the hash equals expectedHash ignoring case, replaces the current
        /// updater with it. A mismatch throws CryptographicException, and a null or empty hash does
        /// nothing.
        /// </summary>
        public static void ReplaceUpdater(string expectedHash)
        {
            if (expectedHash == null || expectedHash.Length < 1) return;

            // Find new update executable
            bool is64 = Environment.Is64BitOperatingSystem;
            string programFiles = Environment.GetEnvironmentVariable("ProgramFiles");
            if (is64) programFiles = Environment.GetEnvironmentVariable("ProgramFiles(x86)");

            var foundLocation = programFiles + @"\CyberSmart\SolsaVik.exe";
            var latest = FindLatestSquirrelApp();
            string resourceLocation = "";

            if (File.Exists(foundLocation))
            {
                resourceLocation = foundLocation;
            }
            else if (File.Exists(latest))
            {
                resourceLocation = latest;
            }
            var resourcePath = Path.GetDirectoryName(resourceLocation) + @"\resources";
            var target = Path.Combine(resourcePath, @"build\windows\SolsaVik Updater.exe.update");
            var updateTarget = Path.Combine(resourcePath, @"build\windows\SolsaVik Updater.exe");
            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            {
                // A missing pending update file makes OpenRead throw to the caller before any file
                // is changed.
                using (var sourceStream = File.OpenRead(target))
                {
                    // BitConverter gives "AB-01-…", so the dashes are removed and the letters
                    // lowered; the bytes 0xAB 0x01 become "ab01", compared to the lowered
                    // expectedHash.
                    if (BitConverter.ToString(sha256.ComputeHash(sourceStream)).Replace("-", "").ToLower() == expectedHash.ToLower())
                    {
                        // The update is closed and the old updater removed first: File.Move throws
                        // on an open source or an existing target.
                        sourceStream.Dispose();
                        File.Delete(updateTarget);
                        // The rename only happens after the hash matched, so the new updater is
                        // always the file that was verified.
                        File.Move(target, updateTarget);
                        Console.WriteLine("file moved");
                    }
                    else
                    {
                        throw new CryptographicException("Unable to verify file. Ignoring update");

                    }
                }
            }
        }
        /// <summary>
        /// Runs on the thread started by RestartElectronApp. If an app process is running, it ends
        /// this whole process with exit code 0. If not, it starts the installed app once the lock
        /// file exists, or else waits a second and calls itself again. With RestartIndex starting
        /// at 0, it waits at most 21 times before giving up.
        /// </summary>
        private static void CheckLockFile()
        {
            // ProcessName has no ".exe", and == is case-sensitive, so only processes named exactly
            // "SolsaVik" count.
            var running = Process.GetProcesses().Where(pr => pr.ProcessName == "SolsaVik").ToArray();
            if (running.Length < 1)
            {
                if (RestartIndex > 20)
                {
                    Console.Error.WriteLine("unable to restart app in a timely manner");
                    return;
                }
                // Start the app

                if (File.Exists(RESTART_LOCK_FILE))
                {
                    bool is64 = Environment.Is64BitOperatingSystem;
                    string programFiles = Environment.GetEnvironmentVariable("ProgramFiles");
                    if (is64) programFiles = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
                    Process.Start(programFiles + @"\CyberSmart\SolsaVik.exe");
                }
                else
                {
                    RestartIndex++;
                    Thread.Sleep(1000);
                    CheckLockFile();
                }
            }
            else
            {
                // Environment.Exit from this thread ends the whole process, not just the thread.
                Environment.Exit(0);
            }
        }
        /// <summary>
        /// Sets the lock file path, blocks the caller for five seconds, then starts CheckLockFile
        /// on a new thread. A new Thread is a foreground thread by default, so the process stays
        /// alive until the check finishes, even if the caller returns.
        /// </summary>
        public static void RestartElectronApp()
        {
            bool is64 = Environment.Is64BitOperatingSystem;
            string programFiles = Environment.GetEnvironmentVariable("ProgramFiles");
            if (is64) programFiles = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            RESTART_LOCK_FILE = programFiles + @"\CyberSmart\resources\.update\restart.lock";

            Thread.Sleep(5000);
            Thread t = new Thread(CheckLockFile);
            t.Start();
        }
        /// <summary>
        /// Runs powershell.exe with "echo 1" and returns true only if the trimmed output is exactly
        /// "1". A launch that fails with Win32Exception gives false.
        /// </summary>
        public static bool IsPowershellEnabled()
        {
            Process p = new Process();
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.FileName = "powershell.exe";
            startInfo.WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System) + @"\WindowsPowerShell\v1.0";
            startInfo.Arguments = "echo 1";
            startInfo.CreateNoWindow = true;
            p.EnableRaisingEvents = true;
            p.StartInfo = startInfo;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            try
            {
                p.Start();
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // PowerShell is absent or blocked.
                return false;
            }
            p.WaitForExit();
            // check for powershell existence. 
            string stdOutput = p.StandardOutput.ReadToEnd();

            // Any other output, including an error message or nothing, counts as PowerShell not
            // being usable.
            if (stdOutput.Trim() == "1") return true;
            return false;
        }
        /// <summary>
        /// Passes command to powershell.exe as its argument line unchanged, so PowerShell's own
        /// parsing decides how it is split. It blocks until both output streams end and the process
        /// exits. A null or empty command returns two empty strings without starting anything.
        /// </summary>
        public static void ExecutePowerShellCommand(string command, out string stdout, out string stderr)
        {
            if (command == null || !(command.Length > 0))
            {
                stdout = "";
                stderr = "";
                return;
            }
            Process p = new Process();
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.FileName = "powershell.exe";
            startInfo.Arguments = command;
            startInfo.CreateNoWindow = true;
            p.EnableRaisingEvents = true;
            p.StartInfo = startInfo;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            p.Start();

            StreamReader stdOutput = p.StandardOutput;
            StreamReader errOutput = p.StandardError;
            // Standard error is read alongside, so a child filling its error pipe can't block.
            Task<string> errText = errOutput.ReadToEndAsync();
            stdout = stdOutput.ReadToEnd();
            // Result waits until the error stream reaches its end, which happens when the child
            // closes it.
            stderr = errText.Result;

            p.WaitForExit();
            return;
        }
        /// <summary>
        /// The first call reports the buffer size needed, including the terminating null, and the
        /// second fills the buffer. If the first call fails and returns 0, the buffer is empty and
        /// the result is "".
        /// </summary>
        private static string WindowsDirectory()
        {
            uint maxPath = 0;
            maxPath = GetWindowsDirectory(null, maxPath);

            StringBuilder lpBuffer = new StringBuilder((int)maxPath);
            GetWindowsDirectory(lpBuffer, maxPath);

            return lpBuffer.ToString();
        }
        /// <summary>
        /// Only "systemdrive", in any case, is recognized. It is taken from the Windows directory
        /// through the API instead of the environment, so "C:\Windows" gives "C:\", with a trailing
        /// backslash. Any other name gives "", and a null name throws.
        /// </summary>
        public static string TrustedEnvironmentVariable(string envVarName)
        {
            if (envVarName.ToLowerInvariant() == "systemdrive") return Path.GetPathRoot(WindowsDirectory());
            return "";
        }

        /// <summary>
        /// Works in two phases. Run normally, it kills the app's processes, deletes the shortcuts,
        /// copies this executable into the temp folder under the uninstaller name, starts that copy
        /// through cmd with "proxy" arguments, and exits. Run as that copy with "proxy" as the
        /// first argument, it removes the current user's uninstall registry entry and the app's
        /// Local and Roaming folders.
        /// </summary>
        public static void UninstallApp(string[] incomingArgs)
        {


            bool isErasing = false;
            string uninstallerEXE = "SolsaVik Uninstaller.exe";
            // This file name comparison is exact and case-sensitive.
            bool isUninstaller = Path.GetFileName(Assembly.GetEntryAssembly().Location) == uninstallerEXE;

            if (incomingArgs.Length > 0)
            {
                if (incomingArgs[0] == "proxy")
                {
                    isErasing = true; // set the EXE to erase under normal circumstances .... 
                }
            }
            //if the uninstaller EXE is being ran by a CMD shell proxy, begin the uninstallation procedures
            if (isErasing && isUninstaller)
            {
                //remove Registry entry
                RegistryKey key;
                if (Environment.Is64BitOperatingSystem)
                {
                    key = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                }
                else
                {
                    key = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);
                }

                RegistryKey rUninstall = key.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall", true); // true so we can write to it

                // Each subkey name is printed to standard output as it is checked. DeleteSubKey
                // removes only a key that has no subkeys of its own and throws otherwise.
                foreach (string subKeyName in rUninstall.GetSubKeyNames())
                {
                    Console.WriteLine(subKeyName);
                    if (subKeyName == "SolsaVik")
                    {
                        rUninstall.DeleteSubKey("SolsaVik");
                    }
                }
                rUninstall.Dispose();

                // The root ends with a backslash, for example "C:\", which is why "Users\" is
                // appended without a separator.
                string systemDrive = TrustedEnvironmentVariable("SystemDrive");

                // Path.Combine with a single element returns it unchanged; the folder is assumed
                // to be under the default profile root.
                string folderLOCAL = Path.Combine(new[] { systemDrive + @"Users\" + Environment.UserName + @"\AppData\Local\SolsaVik" });
                string folderROAMING = Path.Combine(new[] { systemDrive + @"Users\" + Environment.UserName + @"\AppData\Roaming\SolsaVik" });

                // Remove the directory ....
                if (Directory.Exists(folderLOCAL))
                {
                    try
                    {
                        // Deletion is recursive; a failure, such as a file still in use, is logged
                        // and the Roaming folder is still attempted.
                        Directory.Delete(folderLOCAL, true);

                    }
                    catch (Exception ex)
                    {
                        LogWriter.Write(ex.Message);
                    }
                }
                if (Directory.Exists(folderROAMING))
                {
                    try
                    {
                        Directory.Delete(folderROAMING, true);

                    }
                    catch (Exception ex)
                    {
                        LogWriter.Write(ex.Message);
                    }
                }
                return;
            }

            //This can be reached by either a singular Uninstaller EXE with no args or by the SolsaVik.exe executing a proxy uninstallation

            //Start Uninstallation Checks and Proxy

            //Search and Kill all running SolsaVik processes
            string desktopLink = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "SolsaVik.lnk");
            string startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), @"Programs/SolsaVik.lnk");

            // The try surrounds the whole loop, so the first process that cannot be killed stops
            // the loop for the rest.
            try
            {

                //Kill any process that match SolsaVik
                foreach (Process p in Process.GetProcessesByName("SolsaVik"))
                {
                    p.Kill();
                }
            }
            catch (Exception ex)
            {
                LogWriter.Write(ex.Message);
            }


            if (File.Exists(desktopLink)) { File.Delete(desktopLink); }
            if (File.Exists(startMenu)) { File.Delete(startMenu); }

            string currentLocation = Assembly.GetExecutingAssembly().Location;

            //Copy the SolsaVik Uninstaller EXE into the user's temp dir (this is the only folder we've got permissions to interact with)
            var proxy = System.IO.Path.GetTempPath() + @"\" + uninstallerEXE;
            LogWriter.Write("Attempting to copy/paste EXE for uninstalation");
            try
            {
                // Overwriting replaces a copy left in the temp folder from an earlier run.
                File.Copy(currentLocation, proxy, true);
                Console.WriteLine(currentLocation);
                Console.WriteLine(proxy);
                //Spawn Background Process
                Process p = new Process();
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.FileName = "cmd";
                // The copy is started through cmd with the "proxy" arguments, and this process
                // then exits, so it no longer holds its own executable open while the copy deletes
                // the app folders.
                startInfo.Arguments = "/c \"" + proxy + "\" uninstall-app proxy";
                startInfo.CreateNoWindow = true;
                p.StartInfo = startInfo;
                p.Start();
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                // On failure the exception is printed and logged, and the method returns without
                // exiting.
                Console.WriteLine(ex);
                LogWriter.Write(ex.Message);
                return;
            }

        }

        /// <summary>
        /// Checks whether WindowsDefender is the device's default AV
        /// </summary>
        /// <returns></returns>
        public static string CheckDefaultAV()
        {
            //Do a preliminary check to see if Windows Defender is the active provider
            bool is64 = Environment.Is64BitOperatingSystem;
            bool monitoringValueExists = false;
            bool isEnabled = false;
            RegistryKey AntiVirus;
            if (is64)
            {
                AntiVirus = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            }
            else
            {
                AntiVirus = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            }

            var path = @"SOFTWARE\Microsoft\Windows Defender\Real-Time Protection";

            // A missing Real-Time Protection key makes GetValueNames throw on null. That is logged
            // here, and both flags stay false, so a running WinDefend service alone then yields
            // "1".
            try
            {
                RegistryKey winDefRegisry = AntiVirus.OpenSubKey(path);
                foreach (var name in winDefRegisry.GetValueNames())
                {
                    if (name == "DisableRealtimeMonitoring")
                    {
                        // Records only that the DisableRealtimeMonitoring value exists; whether
                        // monitoring is on is read next.
                        monitoringValueExists = true; // Real-Time Protection settings keys exists. Set boolean for next phase
                        // A DWORD of 0 converts to the text "0"; any other value leaves isEnabled
                        // false.
                        if (winDefRegisry.GetValue(name).ToString() == "0")
                        {
                            isEnabled = true; // Real-Time Protection is on when the value of DisableRealtimeMonitoring is 0
                        }
                    }
                }
                winDefRegisry.Dispose();
                AntiVirus.Dispose();
            }
            catch (Exception ex)
            {
                LogWriter.Write(@"Unable to query " + path);
                LogWriter.Write(ex.StackTrace);
            }

            //Now check the WindlowsDefender service is actually running
            try
            {
                ServiceController scWinDef = new ServiceController("WinDefend");
                // Returns "1" only when the service is running and monitoring is either explicitly
                // on or has no DisableRealtimeMonitoring value. A missing service makes Status
                // throw, which is swallowed, giving "0".
                if (scWinDef.Status == ServiceControllerStatus.Running)
                {
                    if (isEnabled || !monitoringValueExists) return "1";

                }
            }
            catch (Exception)
            {
            }


            return "0";

        }
        /// <summary>
        /// Starts the service by running "sc start" through cmd hidden and waits for sc to finish;
        /// whether the service actually started is not checked.
        /// </summary>
        private static void StartCSService()
        {
            Process p = new Process();
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.FileName = "cmd.exe";
            startInfo.Arguments = "/C sc start \"SolsaVik Service\"";
            startInfo.CreateNoWindow = true;
            p.StartInfo = startInfo;
            p.Start();
            p.WaitForExit();
        }
        /// <summary>
        /// When already elevated, it stops the service with "net stop", copies the new service
        /// binary from the update folder into ProgramData with retries, and starts the service
        /// again. When not elevated and not already the relaunched child, it relaunches this
        /// executable with "upgrade-service --elevated" through the "runas" verb.
        /// </summary>
        public static void StartStandAloneCSServiceUpgrade(string[] args)
        {
            bool isProcess = false;
            if (args.Length > 0)
            {
                if (args[0] == "--elevated")
                {
                    isProcess = true;
                }
            }

            if (ComputerConfig.User.isElevated())
            {
                // On 32-bit Windows the plain Program Files folder is used instead.
                string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                if (!(Environment.Is64BitOperatingSystem))
                    programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

                string fpath = programFiles + @"\CyberSmart\resources\.update\SolsaVikService.exe";
                // SystemDrive here is the environment value without a trailing backslash, for
                // example "C:", so the path gains "\ProgramData" directly.
                string dest = Environment.GetEnvironmentVariable("SystemDrive") + @"\ProgramData\SolsaVik\SolsaVikService.exe";
                // Without an update file nothing is stopped or copied, and the method returns.
                if (File.Exists(fpath))
                {
                    //Stop the CS SERVICE
                    Process p = new Process();
                    ProcessStartInfo startInfo = new ProcessStartInfo();
                    startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    startInfo.FileName = "cmd.exe";
                    startInfo.Arguments = @"/C net stop ""SolsaVik Service""";
                    startInfo.CreateNoWindow = true;
                    p.StartInfo = startInfo;
                    p.Start();
                    // net stop returns after the service has stopped, so the old binary is no
                    // longer running when the copy begins.
                    p.WaitForExit();


                    //Pause thread-try to update the CS SERVICE
                    int index = 0;
                    int tries = 3;
                    bool replaced = false;
                    Exception lastError = null;
                    // GetAwaiter().GetResult() blocks the caller until the retry loop ends; the
                    // loop changes index and lastError through the captured local variables.
                    // Attempts run at about 0, 5, 10 and 15 seconds, and after a fourth failure
                    // one more five-second wait passes before the method gives up.
                    Task.Run(async () =>
                    {
                        while (true)
                        {
                            // Up to four copy attempts are made, index 0 through 3, five seconds
                            // apart; the service is restarted after a successful copy or the last
                            // failed one.
                            if (index > tries)
                            {
                                Console.WriteLine(lastError);
                                LogWriter.Write("Unable to copy CS service to target dir");
                                StartCSService();
                                break;
                            }
                            try
                            {
                                // Overwrite is allowed so the existing service binary is replaced
                                // in place.
                                File.Copy(fpath, dest, true);
                                replaced = true;
                                // Update is succefful start the service again
                                LogWriter.Write("CS service was copied succefully");
                                StartCSService();
                                break;

                            }
                            catch (Exception ex)
                            {
                                lastError = ex;
                                index++;
                            }
                            await Task.Delay(5000);

                        }
                    }).GetAwaiter().GetResult();




                }
                // Already elevated: relaunching elevated would only do the same again.
                return;
            }
            // The child passes "--elevated" and stops here even when it did not get elevation, which
            // prevents it relaunching itself again.
            if (isProcess) return;
            Process p1 = new Process();
            ProcessStartInfo startInfo1 = new ProcessStartInfo();
            startInfo1.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo1.FileName = Assembly.GetExecutingAssembly().Location;
            startInfo1.Arguments = "upgrade-service --elevated";
            // The "runas" verb asks Windows to start the child elevated, which shows the UAC
            // prompt; if the user declines, Start throws to the caller.
            startInfo1.Verb = "runas";
            startInfo1.CreateNoWindow = true;
            p1.StartInfo = startInfo1;
            p1.Start();
        }

        /// <summary>
        /// On the app's ProgramData folder, it stops inheritance while keeping the inherited rules
        /// as explicit copies, then removes the explicit rules for BUILTIN\Users. It returns true
        /// when both changes are saved and false on any exception, such as a missing folder or
        /// missing rights.
        /// </summary>
        public static bool RemoveUserGroupPermissions()
        {
            string mainFolder = Environment.GetEnvironmentVariable("SystemDrive") + @"\ProgramData\SolsaVik";
            if (String.IsNullOrEmpty(mainFolder))
            {
                return false;
            }

            try
            {
                DirectoryInfo di = new DirectoryInfo(mainFolder);
                DirectorySecurity ds = di.GetAccessControl();
                // With preserveInheritance true, inherited rules are copied into explicit rules
                // instead of being dropped.
                ds.SetAccessRuleProtection(true, true);
                di.SetAccessControl(ds);
                // The descriptor is read again because the copied rules exist only after the
                // protection change has been saved; GetAccessRules(true, false, …) then returns
                // these explicit rules.
                ds = di.GetAccessControl();
                SecurityIdentifier id = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                AuthorizationRuleCollection rules = ds.GetAccessRules(true, false, typeof(SecurityIdentifier));
                foreach (FileSystemAccessRule rule in rules)
                {
                    // IdentityReference equality compares the SID values, so rules written for the
                    // Users group by name still match here because they were read back as SIDs.
                    if (rule.IdentityReference == id)
                    {
                        ds.RemoveAccessRule(rule);
                    }
                }
                // The removals only take effect once the changed descriptor is written back to the
                // folder.
                di.SetAccessControl(ds);
                return true;
            }
            catch (Exception)
            {
                return false;
            }

        }
    }
}
