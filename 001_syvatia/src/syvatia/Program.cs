/*
 * A command-line helper that first loads an embedded JSON resource into RegistryPath and then
 * passes its first argument to a handler looked up by name in Commands.Available, or in
 * Commands.Hidden when "--hidden" is given, along with the arguments after it. The handlers shown
 * here print results to standard output: program lines from the Uninstall registry keys, installed
 * updates from Windows Update or WMI, a service's start mode, and a stored uuid from the user or
 * machine hive. Other handlers write a hidden config file, registry values or shortcuts. Failures
 * go to LogWriter and to the static SentryClient that Main assigns, so handlers expect Main to
 * have run first. StartKeepAliveThread turns the process into a long-lived listener that takes
 * JSON commands on standard input while a SolsaVik process exists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using System.ComponentModel.Design;
using Microsoft.Win32;
using Newtonsoft.Json;
using WUApiLib;
using System.Text.RegularExpressions;
using System.Text;
using System.Security.Cryptography;
using ManagedNativeWifi;

using SolsaVik.Shared;


namespace syvatia
{
    public class Program
    {
        /// <summary>
        /// If TEMP is unset, the null concatenates as an empty string, which leaves a path that
        /// starts with the backslash.
        /// </summary>
        public static string SolsaVikTEMP = Environment.GetEnvironmentVariable("TEMP") + @"\CyberSmart";

        public static bool KEEPALIVEFLAG = false;
        /// <summary>
        /// Only the exact, case-sensitive value "true" turns this on; in the code shown it only
        /// echoes the chosen action.
        /// </summary>
        private static bool DEBUG = Environment.GetEnvironmentVariable("DEBUG") == "true";

        /// <summary>
        /// These are reassigned on every call of UpdateRegistryKeys or getUUID rather than opened
        /// once.
        /// </summary>
        private static RegistryKey HKCU;
        private static RegistryKey HKU;
        private static RegistryKey HKLM;

        /// <summary>
        /// WriteFile falls back to this folder when writing under outputDirectory throws.
        /// </summary>
        private static string outputDirectory_fallback = Environment.GetEnvironmentVariable("SystemDrive") + @"\ProgramData\SolsaVik";
        private static string outputDirectory = Environment.GetEnvironmentVariable("USERPROFILE") + @"\AppData\Roaming\SolsaVik";
        private static string x64bitUninstallPath = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
        private static string application_registry = @"Software\SolsaVik";

        /// <summary>
        /// This is the bitness of the operating system, not of this process, and it picks which
        /// registry view the readers open.
        /// </summary>
        private static bool is64bit = Environment.Is64BitOperatingSystem;

        /// <summary>
        /// Each array holds a shortcut name, a target folder and optional arguments;
        /// CreateShortcuts reads only the first two items of "start-menu".
        /// </summary>
        private static Dictionary<string, string[]> shortcuts = new Dictionary<string, string[]>() {
            // shortcut_name
            // path
            // args
            { "start-menu", new string[] {
                "SolsaVik",
                Environment.GetFolderPath(Environment.SpecialFolder.StartMenu) + @"\Programs"
            }},
            { "uninstall", new  string[] {
                "Uninstall SolsaVik",
                Environment.GetFolderPath(Environment.SpecialFolder.StartMenu) + @"\Programs",
                "uninstall"
            }
            }
        };

        static List<string> installedSoftware = new List<string>();

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, out IntPtr phToken);

        public static Dictionary<string, string> STDIN_EVENTS = new Dictionary<string, string>();

        /// <summary>
        /// Main sets both just before invoking a handler: the command name and the full argument
        /// string, including the command itself.
        /// </summary>
        public static string RUNNING_COMMAND = "";
        public static string RUNNING_COMMAND_ARGS = "";
        /// <summary>
        /// Main fills this from the embedded resource, so its members are reached dynamically with
        /// no fixed type.
        /// </summary>
        public static dynamic RegistryPath;

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        const int SW_HIDE = 0;
        const int SW_SHOW = 5;

        public static SolsaVik.Shared.LogWriter Logger;
        /// <summary>
        /// Order matters: hide the console, create the error reporter and logger, load the
        /// resource, then dispatch. For example, {"--hidden","x","a"} selects the Hidden table,
        /// shrinks args to {"x","a"} and calls handler "x" with {"a"}.
        /// </summary>
        static void Main(string[] args)
        {
            bool hide = false;
            // "--hidden" counts anywhere in the arguments; the hidden branch below removes it
            // before reading the command.
            if (Array.IndexOf(args, "--hidden") >= 0)
            {
                hide = true;
                ShowWindow(GetConsoleWindow(), SW_HIDE);
            }
            SentryClient = SolsaVik.Shared.ErrorReporting.Sentry();

            Logger = new LogWriter();

            var assembly = Assembly.GetExecutingAssembly();
            var resourceName = "syvatia.registry.json";

            // This runs outside the try below, so an exception while loading the resource is not
            // reported through SentryClient.
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            using (StreamReader reader = new StreamReader(stream))
            {
                RegistryPath = JsonConvert.DeserializeObject(reader.ReadToEnd());
            }


            // With no arguments the process ends after loading the resource and runs no handler.
            if (args == null || args.Length == 0)
                return;

            string action = args[0];
            if (DEBUG) Console.WriteLine("action: " + action);


            try
            {
                // set the available commands
                Dictionary<string, Commands.ParamsFunc<string>> specific_commands = Commands.Available;
                // overrwrite with the hidden commands
                if (hide)
                {
                    specific_commands = Commands.Hidden;

                    // Remove the "--hidden" flag so it doesn't pass this argument to the logic
                    args = args.Where(w => w != "--hidden").ToArray();

                    // set the new command to run
                    action = args[0];
                }

                // run the command
                if (specific_commands.ContainsKey(action))
                {
                    var execCommand_args = args;
                    // With a debugger attached, the handler also receives the command name as its
                    // first element.
                    if (!Debugger.IsAttached)
                        execCommand_args = args.Skip(1).ToArray(); // skip the first element as that is the command

                    RUNNING_COMMAND = action;
                    // In hidden mode this string no longer contains "--hidden", because args was
                    // rebuilt above.
                    RUNNING_COMMAND_ARGS = String.Join(" ", args);
                    specific_commands[action].Invoke(execCommand_args);
                }

            }
            catch (Exception ex)
            {
                // Only the stack trace is logged here; the message reaches the error reporter
                // along with the exception.
                LogWriter.Debug(ex.StackTrace);
                SentryClient.LogError(ex);
            }

        }


        /// <summary>
        /// This is null until Main assigns it, and every handler's catch block calls it.
        /// </summary>
        public static ErrorReporting SentryClient { get; set; }

        /// <summary>
        /// The new thread is a foreground thread, while the calling thread blocks in ListenToSTDIN.
        /// The process therefore lives on after standard input closes, until KEEPALIVE calls
        /// Environment.Exit.
        /// </summary>
        public static void StartKeepAliveThread()
        {
            Thread keepalive = new Thread(KEEPALIVE);
            keepalive.Start();
            ListenToSTDIN();
        }


        /// <summary>
        /// This runs on its own thread and checks every 10 seconds. When no "SolsaVik" process
        /// remains, it exits the whole helper, which also stops the standard-input listener.
        /// </summary>
        static void KEEPALIVE()
        {
            while (true)
            {
                // The first check runs immediately, so the helper exits at once if no SolsaVik
                // process exists at start.
                if (!CheckIfSolsaVikRunning())
                {
                    Environment.Exit(0);
                    return;
                }

                Thread.Sleep(10000);
            }
        }

        static void ListenToSTDIN()
        {
            Stream stdin = Console.OpenStandardInput();
            const int bufferSize = 1024;
            var buffer = new byte[bufferSize];
            int bytesRead;
            // Read returns 0 at end of stream, which ends the loop.
            while (stdin.CanRead && (bytesRead = stdin.Read(buffer, 0, buffer.Length)) > 0)
            {
                // Each read is parsed as one complete JSON command, so a command must arrive whole
                // in a single read of at most 1024 bytes; any other read (a part of a command, two
                // commands, a blank line, no id) is answered as an unknown command.
                var result = new byte[bytesRead];
                Buffer.BlockCopy(buffer, 0, result, 0, bytesRead);

                var str = Encoding.UTF8.GetString(result);
                IncommingCommand command = new IncommingCommand();
                try
                {
                    // The "?? command" step covers input that parses to JSON null, and malformed
                    // JSON leaves the empty command in place; either way the id is null.
                    command = JsonConvert.DeserializeObject<IncommingCommand>(str) ?? command;
                }
                catch (JsonException)
                {
                }
                // Dictionary.ContainsKey throws on a null key, so a missing id becomes "" and is
                // then reported as an unknown command.
                command.id = command.id ?? "";

                Console.Out.Flush();
                // Before any handler output, this prints True or False and then echoes the raw
                // text. The lookup always uses Commands.Available, even in hidden mode.
                Console.WriteLine(Commands.Available.ContainsKey(command.id));
                Console.WriteLine(str);

                if (Commands.Available.ContainsKey(command.id))
                {
                    // A command without "args" is invoked with an empty array instead of null.
                    if (command.args != null)
                        Commands.Available[command.id](command.args);
                    else
                        Commands.Available[command.id](new string[] { });
                }
                else
                    Console.Error.WriteLine("Unable to run command");
            }
        }


        static bool CheckIfSolsaVikRunning()
        {
            // The match is by process name without extension, so any process named SolsaVik
            // counts.
            return (Process.GetProcessesByName("SolsaVik").Length > 0);
        }




        /// <summary>
        /// Prints one line per installed program. On a 64-bit OS the lines appear in this order:
        /// WOW6432Node machine entries, then native machine entries, then current-user entries. The
        /// lines are joined by newlines, filtered by the character class below and trimmed.
        /// </summary>
        public static void getUninstalledPrograms()
        {
            List<string> finalItems = new List<string>();
            RegistryView view;

            view = RegistryView.Registry32;

            if (is64bit)
            {
                view = RegistryView.Registry64;
            }


            RegistryKey localHM = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            RegistryKey currentUser = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view);

            RegistryKey localHMKey = localHM.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall");
            // OpenSubKey returns null for a missing key, and LoopSubkeys turns a null key into an
            // empty list.
            RegistryKey currentUserKey = currentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall");

            if (is64bit)
            {
                // 32-bit programs
                RegistryKey localHMKey_32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(x64bitUninstallPath);
                finalItems.AddRange(LoopSubkeys(ref localHMKey_32));

                // 64-bit programs
                finalItems.AddRange(LoopSubkeys(ref localHMKey));
                finalItems.AddRange(LoopSubkeys(ref currentUserKey));
            }
            else
            {
                finalItems.AddRange(LoopSubkeys(ref localHMKey));
                finalItems.AddRange(LoopSubkeys(ref currentUserKey));
            }


            string finalString = String.Join("\n", finalItems.ToArray());

            // Every character outside the bracketed class is deleted, including characters inside
            // names. Because \s is in the class, the newline separators survive.
            Regex rgx = new Regex(@"[^a-zA-Z0-9 -áéíóú@#%&ÊÎÔÛêîôûÕõlËÏÖÜŸäëïöüÿ;',.\s]", RegexOptions.IgnoreCase);
            Console.WriteLine(rgx.Replace(finalString, "").Trim());
        }

        /// <summary>
        /// Writes a ConfigFile with only uuid set to ProgramData\SolsaVik\.config.json, and only
        /// when Util.IsGUID accepts the value. The file's previous content is replaced. If the
        /// folder is missing, StreamWriter throws, and the catch logs and reports the error.
        /// </summary>
        public static void ManuallySetUUID(string manualUUID)
        {
            string filename = Environment.GetEnvironmentVariable("ProgramData") + "\\SolsaVik\\.config.json";
            ConfigFile configFile = new ConfigFile();
            configFile.uuid = manualUUID;
            string outputJson = JsonConvert.SerializeObject(configFile);

            try
            {
                if (Util.IsGUID(manualUUID))
                {
                    // A hidden file can't be opened for create, so the mark is taken off first.
                    if (File.Exists(filename))
                        File.SetAttributes(filename, File.GetAttributes(filename) & ~FileAttributes.Hidden);
                    using (StreamWriter writer = new StreamWriter(filename))
                        writer.WriteLine(outputJson);
                    // The file is hidden again after every successful write.
                    File.SetAttributes(filename, File.GetAttributes(filename) | FileAttributes.Hidden);
                }
                else
                {
                    LogWriter.Write("UUID is not valid: " + manualUUID);
                }
            }
            catch (Exception ex)
            {
                LogWriter.Write(".config error");
                LogWriter.Write(ex.Message);
                LogWriter.Write(ex.StackTrace);
                SentryClient.LogError(ex);
            }
        }
        /// <summary>
        /// The primary target gets a .txt suffix, but the fallback path is used without one. The
        /// fallback write is outside any try, so its exception goes to the caller.
        /// </summary>
        static void WriteFile(string filename, List<string> installedSoftware)
        {

            string _file = $"{outputDirectory}\\{filename}.txt";
            string[] lines = installedSoftware.ToArray();
            try
            {
                File.WriteAllLines(_file, lines);
            }
            catch (Exception ex)
            {
                LogWriter.Write("could not write to output file: " + ex.Message);
                SentryClient.LogError(ex);
                _file = $"{outputDirectory_fallback}\\{filename}";
                File.WriteAllLines(_file, lines);
            }
        }

        /// <summary>
        /// A missing registry value becomes an empty string, so it adds nothing between separators.
        /// </summary>
        private static string convertProductPropValue(object product)
        {
            return (product != null) ? product.ToString() : "";
        }

        /// <summary>
        /// Each subkey with a non-empty DisplayName produces one line of eight fields joined by "
        /// ,, ". For example, a key with only DisplayName "Foo" yields "Foo" followed by seven
        /// separators with empty fields between them. The key is passed by ref but never
        /// reassigned.
        /// </summary>
        private static List<string> LoopSubkeys(ref RegistryKey key)
        {
            List<string> _softwareString = new List<string>();
            if (key == null) { return _softwareString; }

            foreach (var subkey in key.GetSubKeyNames())
            {
                RegistryKey productKey = key.OpenSubKey(subkey);
                // Convert.ToString turns a missing DisplayName into "", which makes the check
                // below skip that entry.
                string name = Convert.ToString(productKey.GetValue("DisplayName"));

                if (productKey != null && name.Length > 0)
                {
                    string bundleCachePath = Program.convertProductPropValue(productKey.GetValue("BundleCachePath"));
                    string installSource = Program.convertProductPropValue(productKey.GetValue("InstallSource"));
                    string installDate = convertProductPropValue(productKey.GetValue("InstallDate"));
                    string productLine = "";

                    productLine += convertProductPropValue(productKey.GetValue("DisplayName")) + " ,, ";
                    productLine += convertProductPropValue(productKey.GetValue("Publisher")) + " ,, ";
                    productLine += convertProductPropValue(productKey.GetValue("DisplayVersion")) + " ,, ";

                    // if no install date exists, extract it from the install path or the bundle cache key
                    if (installDate.Length < 1 && installSource.Length > 1)
                        installDate = Util.getDateFromPath(installSource);
                    else if (installDate.Length < 1 && bundleCachePath.Length > 1)
                        installDate = Util.getDateFromPath(bundleCachePath);

                    productLine += installDate + " ,, ";
                    productLine += convertProductPropValue(productKey.GetValue("InstallSource")) + " ,, ";
                    productLine += convertProductPropValue(productKey.GetValue("VersionMajor")) + " ,, ";
                    productLine += convertProductPropValue(productKey.GetValue("VersionMinor")) + " ,, ";
                    productLine += convertProductPropValue(productKey.GetValue("HelpLink"));

                    _softwareString.Add(productLine);
                }
            }

            return _softwareString;
        }

        /// <summary>
        /// Exits early under an account named "system". A desktop shortcut is created only when
        /// DESKTOP_SHORTCUT is exactly "true" and squirrel_target is set. A start-menu shortcut is
        /// created whenever squirrel_target is set, and both point at squirrel_target with no
        /// arguments.
        /// </summary>
        public static void CreateShortcuts()
        {
            // do not try to create shorcut if user is SYSTEM as SYSTEM doesn't have a profile
            if (Environment.UserName.ToLowerInvariant() == "system")
            {
                SentryClient.AddBreadcrum("Util", "Unable to create shortcuts as SYSTEM user", "warn");
                return;
            }

            // For a null string, the ?. yields null and the comparison with 0 gives false, so
            // unset variables fail the check.
            Func<string, bool> lengthCheck = (x) => x?.Length > 0;
            string desktop_shortcut = Environment.GetEnvironmentVariable("DESKTOP_SHORTCUT");
            string squirrel_target = Environment.GetEnvironmentVariable("squirrel_target");
            string service_installer = Environment.GetEnvironmentVariable("service_installer");
            string utility_executable = Environment.GetEnvironmentVariable("utility_executable");


            // don't create shortcuts if target env doesn't exist
            if ((lengthCheck(desktop_shortcut) && lengthCheck(squirrel_target) && desktop_shortcut == "true"))
            {
                string name = "SolsaVik";
                // shortcutName, destionationPath, filePath
                ShortcutCreate(name, squirrel_target, "", Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
            }

            if (lengthCheck(squirrel_target) && squirrel_target.Length > 0)
            {
                string key = "start-menu";
                var _sm = shortcuts[key];
                ShortcutCreate(_sm[0], squirrel_target, "", _sm[1]);
            }
        }

        /// <summary>
        /// Saves dest\name.lnk through the shell link COM object, with the target path, the
        /// arguments and the name as its description. Any COM or file error is logged and reported
        /// instead of thrown.
        /// </summary>
        static void ShortcutCreate(string name, string path, string args, string dest)
        {
            try
            {
                IShellLink link = (IShellLink)new ShellLink();
                link.SetDescription(name);
                link.SetPath(path);
                link.SetArguments(args);
                (link as System.Runtime.InteropServices.ComTypes.IPersistFile).Save(Path.Combine(dest, name + ".lnk"), false);
            }
            catch (Exception ex)
            {
                LogWriter.Write("Could not create shorcut " + name + " in " + path);
                SentryClient.LogError(ex);
            }
        }


        /// <summary>
        /// Searches Windows Update offline for installed, non-hidden updates and prints
        /// "IsMandatory -- IsHidden -- MsrcSeverity -- Title" per update. If the search throws, it
        /// queries WMI Win32_QuickFixEngineering instead and prints "False -- False -- Description
        /// -- HotFixID". Lines are printed only when no error was marked.
        /// </summary>
        public static void getAvailableUpdates()
        {
            List<string> RESULTS_STDOUT = new List<string>();
            IUpdateSearcher updateSearcher = new UpdateSession().CreateUpdateSearcher();
            updateSearcher.Online = false;

            // This exception serves as a marker: it is reported only if a failure path replaces it
            // or adds "hasError" to its Data.
            Exception ex = new Exception("Error querying for updates");

            try
            {
                String searchCriteria = "IsInstalled=1 And IsHidden=0";
                foreach (IUpdate update in updateSearcher.Search(searchCriteria).Updates)
                {
                    RESULTS_STDOUT.Add(update.IsMandatory + " -- " + update.IsHidden + " -- " + update.MsrcSeverity + " -- " + update.Title);
                }
            }
            catch (Exception ex1)
            {
                var queryText = string.Format("SELECT * FROM win32_quickfixengineering");
                SentryClient.AddBreadcrum("Main", ex1.Message, "error");

                try
                {
                    var searchProcedure = new ManagementObjectSearcher(queryText);

                    foreach (ManagementObject mo in searchProcedure.Get())
                    {
                        RESULTS_STDOUT.Add(String.Format("{0} -- {1} -- {2} -- {3}", false, false, mo["Description"], mo["HotFixID"]));
                    }

                    // An empty WMI result also counts as failure, and the original Windows Update
                    // exception is the one reported.
                    if (RESULTS_STDOUT.Count < 1)
                    {
                        ex = ex1;
                        ex.Data.Add("hasError", "true");
                    }

                }
                catch (Exception exc)
                {
                    ex = exc;
                    ex.Data.Add("hasError", "true");
                }
            }
            finally
            {

                // On error nothing goes to standard output, so a caller sees empty output plus the
                // logged message.
                if (ex.Data.Contains("hasError"))
                {
                    LogWriter.Write("Error querying for updates: " + ex.Message);
                    SentryClient.LogError(ex);
                }
                else
                {
                    foreach (var l in RESULTS_STDOUT)
                    {
                        Console.WriteLine(l);
                    }
                }

            }

        }


        /// <summary>
        /// Backslashes and single quotes are escaped for the WQL string literal, so O'Brien becomes
        /// O\'Brien. A null name is treated as an empty string.
        /// </summary>
        public static void checkServiceStartupType(string svcName)
        {
            var startupType = string.Empty;
            string safeName = (svcName ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
            ManagementObjectSearcher wmi_search = new ManagementObjectSearcher(string.Format("SELECT StartMode FROM Win32_Service WHERE Name = '{0}'", safeName));

            if (wmi_search == null)
            {
                string errormsg = "Could not find service. Service must not be installed";
                Console.Error.WriteLine(errormsg);
                LogWriter.Write(errormsg);
                return;
            }


            try
            {

                // The StartMode is printed once per matching service, and a name that matches no
                // service prints nothing.
                foreach (ManagementObject result in wmi_search.Get())
                {
                    Console.WriteLine(result.GetPropertyValue("StartMode").ToString());
                }

            }
            catch (Exception ex)
            {
                LogWriter.Write("error checking service: " + ex.Message);
                SentryClient.LogError(ex);
            }
        }


        /// <summary>
        /// Writes uuid, env and version as string values under HKCU\Software\SolsaVik. When the key
        /// is missing it is created first and then reopened writable, and the same three values are
        /// set.
        /// </summary>
        public static void UpdateRegistryKeys(string uuid, string env, string version)
        {
            if (is64bit)
            {
                HKCU = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
            }
            else
            {
                HKCU = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
            }

            RegistryKey regenv = HKCU.OpenSubKey(application_registry, true);

            if (regenv == null)
            {
                HKCU.CreateSubKey(application_registry);

                regenv = HKCU.OpenSubKey(application_registry, true);
                regenv.SetValue("uuid", uuid);
                regenv.SetValue("env", env);
                regenv.SetValue("version", version);
                return;
            }

            regenv.SetValue("uuid", uuid);
            regenv.SetValue("env", env);
            regenv.SetValue("version", version);
        }



        /// <summary>
        /// Prints uuid from HKEY_USERS\&lt;SID&gt;\Software\SolsaVik and falls back to
        /// HKLM\SOFTWARE\SolsaVik. If neither key exists, or reading throws, the exit code is set
        /// to 1.
        /// </summary>
        public static void getUUID()
        {
            // This call is outside the try, so its exceptions reach Main's catch instead of
            // setting the exit code.
            string UserSID = Util.getUserSID();

            if (is64bit)
            {
                HKU = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64);
            }
            else
            {
                HKU = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry32);
            }

            try
            {
                RegistryKey userUUID = HKU.OpenSubKey(UserSID + @"\Software\SolsaVik");
                if (userUUID != null)
                {
                    // If the key exists without a uuid value, GetValue returns null and ToString
                    // throws. The catch then sets exit code 1.
                    Console.WriteLine(userUUID.GetValue("uuid").ToString());
                }
                else
                {
                    HKU.Dispose();
                    if (is64bit)
                    {
                        HKLM = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                    }
                    else
                    {
                        HKLM = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                    }
                    RegistryKey localHMUUID = HKLM.OpenSubKey(@"SOFTWARE\SolsaVik");

                    if (localHMUUID != null)
                    {
                        Console.WriteLine(localHMUUID.GetValue("uuid").ToString());
                    }
                    else
                    {
                        Environment.ExitCode = 1;
                        Console.Error.WriteLine("UUID is not installed");
                    }
                }
            }
            catch (Exception ex)
            {
                Environment.ExitCode = 1;
                LogWriter.Write("unable get user SID: " + ex.Message);
                SentryClient.LogError(ex);
            }

            HKU.Dispose();
        }



    }



    class DatabaseModel
    {
    }

    class RegistryProductSearch
    {
        static private string getDatabaseJSON(string path)
        {
            using (StreamReader reader = new StreamReader(path, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Reads the file as UTF-8, parses it and dispatches on the group name, then prints the
        /// whole parsed document as JSON text whatever the group was. An empty group or path
        /// returns with no output.
        /// </summary>
        public static void Search(string detectionGroup, string databasePath)
        {
            if (detectionGroup.Length < 1 || databasePath.Length < 1)
                return;

            dynamic json = JsonConvert.DeserializeObject(getDatabaseJSON(databasePath));

            // ToUpper makes the match case-insensitive, so "av" selects the AV branch, and any
            // other name falls through to printing.
            switch (detectionGroup.ToUpper())
            {
                case "AV":
                    AV(json);
                    break;
                case "FW":
                    FW(json);
                    break;
            }

            Console.WriteLine(json);
        }

        public static string AV(dynamic json)
        {

            return "";
        }

        public static string FW(dynamic json)
        {

            return "";
        }
    }

    /// <summary>
    /// A two-flag property bag for a service's state; Newtonsoft serializes it through its public
    /// properties.
    /// </summary>
    public class ServiceResult
    {
        public bool isRunning { get; set; }
        public bool isEnabled { get; set; }
    }
}
