/*
 * Collects device identity for the service and keeps install settings under a registry key in the
 * local machine hive. init parses an optional JSON string into data and currentSettings, opens the
 * hive in the view matching the OS bitness, and creates the settings key from data when it is
 * missing. buildReqestbody then either returns data unchanged or builds a JSON settings object
 * from that key, the Cryptography MachineGuid, wmic and WMI queries, caching the results in static
 * fields. All state is static and shared, and the registry methods read through HKLM, which init
 * opens and UpdateVersion reopens and disposes.
 */
using SolsaVik.Shared;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace evtazo
{
    public class SettingsManager : Service1
    {
        /// <summary>
        /// Null until init or UpdateVersion opens it; CheckExistance, create, FromJSONObject and
        /// buildReqestbody all read through it.
        /// </summary>
        private static RegistryKey HKLM;
        /// <summary>
        /// Path relative to HKLM; UpdateVersion also appends the current user to it for a per-user
        /// subkey.
        /// </summary>
        public static string dest = "SOFTWARE\\SolsaVik";
        public static string UUID;
        public static string ENV;
        public static bool is64bit = Environment.Is64BitOperatingSystem;
        /// <summary>
        /// Set true only when init finds the key already present, and stays false when init had to
        /// create it.
        /// </summary>
        public static bool exists = false;
        public static string baseURL;

        /// <summary>
        /// Parsed input from init; create copies its fields into the registry, and buildReqestbody
        /// returns it as is whenever it is non-null.
        /// </summary>
        public static dynamic data;
        /// <summary>
        /// Filled by buildReqestbody and read field by field in FromJSONObject.
        /// </summary>
        public static dynamic JSONObject
        {
            get;set;
        }
        /// <summary>
        /// Only init writes here, adding an entry just for each of the eight known fields present
        /// in the input.
        /// </summary>
        public static Dictionary<string, string> currentSettings = new Dictionary<string, string>();
        public static string settingsJSON;

        public static void init(string input)
        {
            // An empty string skips parsing and leaves data as it was before the call.
            if (input.Length > 0)
            {
                data = JsonConvert.DeserializeObject(input);
                if (data.uuid != null) {
                    currentSettings["uuid"] = data.uuid.ToString();
                }

                if (data.serial_number != null) {
                    currentSettings["serial_number"] = data.serial_number.ToString();
                }

                if (data.hostname != null) {
                    currentSettings["hostname"] = data.hostname.ToString();
                }

                if (data.release != null) {
                    currentSettings["release"] = data.release.ToString();
                }

                if (data.platform != null) {
                    currentSettings["platform"] = data.platform.ToString();
                }

                if (data.user != null) {
                    currentSettings["user"] = data.user.ToString();
                }

                if (data.device_id != null) {
                    currentSettings["device_id"] = data.device_id.ToString();
                }
                if(data.caption != null) {
                    currentSettings["caption"] = data.caption.ToString();
                }
            }

            // The view follows the OS bitness, so a 32-bit process on 64-bit Windows still reads
            // the 64-bit hive rather than the redirected one.
            if (is64bit)
            {
                HKLM = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            }
            else
            {
                HKLM = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            }

            // HKLM must be opened before this check, and create needs data already parsed, so the
            // steps above have to run first.
            if (!CheckExistance())
            {
                create();
            } else
            {
                exists = true;
            }
        }
        public static bool CheckExistance()
        {
            // Opened read-only and disposed right away; only the key's presence matters.
            using (RegistryKey key = HKLM.OpenSubKey(dest))
            {
                if (key != null)
                {
                    return true;
                }
                return false;
            }
        }
        public static bool create()
        {
            try
            {
                HKLM.CreateSubKey(dest).Dispose();
                // CreateSubKey returns a writable key, but that handle is closed and the key is
                // reopened with write access for the SetValue calls.
                RegistryKey key = HKLM.OpenSubKey(dest, true);
                key.SetValue("uuid", data.uuid);
                key.SetValue("env", data.env);
                key.SetValue("baseURL", data.baseURL);

                // version is optional in the input, while uuid, env and baseURL are always
                // written.
                if (data.version != null)
                {
                    key.SetValue("version", data.version);
                }
                key.Dispose();

                return true;
            }
            catch (Exception ee)
            {
                LogWriter.Capture("Can not create SolsaVik registry key: " + ee.Message, "info");
                return false;
            }
        }

        /// <summary>
        /// Runs wmic hidden and reads its whole stdout before waiting, so a full output pipe cannot
        /// stall the child process.
        /// </summary>
        public static string getProductID()
        {
            var process = new Process();
            var startInfo = new ProcessStartInfo();
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.FileName = "cmd.exe";
            startInfo.Arguments = "/C wmic csproduct get UUID";
            process.StartInfo = startInfo;

            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.Start();

            var output = process.StandardOutput.ReadToEnd();

            process.WaitForExit();
            process.Dispose();

            // wmic prints a "UUID" header line first; dropping the first four characters removes
            // it, and Trim strips the surrounding line breaks and padding.
            return output.Substring(4, output.Length - 4).Trim();
        }

        public static string getOSName()
        {
            // Takes the Caption of the first Win32_OperatingSystem instance, falling back to
            // "Unknown" when there is none or it is null.
            var name = (from x in new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem").Get().Cast<ManagementObject>()
                        select x.GetPropertyValue("Caption")).FirstOrDefault();
            return name != null ? name.ToString() : "Unknown";
        }
        public static string getVersion()
        {
            var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");
            ManagementObject queryObj = searcher.Get().Cast<ManagementObject>().FirstOrDefault();
            // Version is the OS version string in major.minor.build form, used as "release" in the
            // settings JSON.
            return queryObj.Properties["Version"].Value.ToString();
        }

        public static string GetUserName()
        {
            var searcher = new ManagementObjectSearcher("SELECT UserName FROM Win32_ComputerSystem");
            var user = (string)searcher.Get().Cast<ManagementBaseObject>().First()["UserName"];
            // UserName comes as DOMAIN\name; only the part after the backslash is returned, and a
            // null user gives an empty string.
            return user?.Split(new[] { "\\" }, StringSplitOptions.None)[1] ?? "";
        }

        /// <summary>
        /// Builds the same settings JSON as buildReqestbody from JSONObject, falling back to a live
        /// lookup for each field it lacks.
        /// </summary>
        static private string FromJSONObject()
        {
            string version, hostname, os_name, sn_uuid, user, devide_id;

            if(JSONObject.device_id == null)
            {
                devide_id = HKLM.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography").GetValue("MachineGuid").ToString();
            }
            else
            {
                devide_id = JSONObject.device_id.ToString();
            }

            if (JSONObject.serial_number == null)
            {
                sn_uuid = getProductID();
            }
            else
            {
                sn_uuid = JSONObject.serial_number.ToString();
            }

            if (JSONObject.version == null)
            {
                version = getVersion();
            }
            else
            {
                version = JSONObject.version.ToString();
            }

            if (JSONObject.hostname == null)
            {
                hostname = System.Environment.MachineName;
            }
            else
            {
                hostname = JSONObject.hostname.ToString();
            }

            if (JSONObject.caption == null)
            {
                os_name = getOSName();
            }
            else
            {
                os_name = JSONObject.caption.ToString();
            }

            if (JSONObject.user == null)
            {
                user = GetUserName();
            }
            else
            {
                user = JSONObject.user.ToString();
            }

            // uuid has no fallback, so JSONObject must carry it.
            string uuid = JSONObject.uuid.ToString();
            string deviceType = "win32";

            // The outer braces are passed in as arguments 0 and 9 because literal braces in a
            // format string would otherwise be read as placeholders.
            string settingsRaw = @"{0} ""uuid"":""{1}"", ""hostname"":""{2}"", ""release"":""{3}"", ""platform"":""{4}"", ""serial_number"":""{5}"", ""user"":""{6}"", ""device_id"":""{7}"", ""caption"":""{8}"" {9}";

            return string.Format(settingsRaw, "{", uuid, hostname, version, deviceType, sn_uuid, user, devide_id, os_name, "}");
        }

        /// <summary>
        /// With data set by init the registry and machine queries are skipped entirely; otherwise
        /// the settings key must already hold uuid, env and baseURL.
        /// </summary>
        public static object buildReqestbody(string user)
        {
            if (data != null)
            {
                return data;
            }

            RegistryKey dest_key = HKLM.OpenSubKey(dest);
            RegistryKey crypto_key = HKLM.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");

            string uuid = dest_key.GetValue("uuid").ToString();
            string env = dest_key.GetValue("env").ToString();
            string baseURL = dest_key.GetValue("baseURL").ToString();

            string device_uuid = crypto_key.GetValue("MachineGuid").ToString();
            dest_key.Dispose();
            crypto_key.Dispose();
            string sn_uuid = getProductID();
            string version = getVersion();
            string deviceType = "win32";
            string hostname = System.Environment.MachineName;
            string os_name = getOSName();

            string userStr;
            // An empty user triggers the WMI lookup of the console user; any other value is used
            // verbatim.
            if(user.Length > 0) {
                userStr = user;
            } else
            {
                userStr = GetUserName();
            }

            string settingsRaw = @"{0} ""uuid"":""{1}"", ""hostname"":""{2}"", ""release"":""{3}"", ""platform"":""{4}"", ""serial_number"":""{5}"", ""user"":""{6}"", ""device_id"":""{7}"", ""caption"":""{8}"" {9}";

            var settingsJSON = string.Format(settingsRaw, "{", uuid, hostname, version, deviceType, sn_uuid, userStr, device_uuid, os_name, "}");

            // These statics keep the raw string, environment and uuid for later callers alongside
            // the parsed JSONObject.
            SettingsManager.settingsJSON = settingsJSON;
            SettingsManager.ENV = env;
            SettingsManager.UUID = uuid;
            
            JSONObject = JsonConvert.DeserializeObject(settingsJSON);

            return JSONObject;
        }
        public static void UpdateVersion(string input, string currentUser)
        {
            // Input is "version,actual-version"; fewer than two comma-separated parts makes the
            // call do nothing.
            string[] parameters = input.Split(new[] { "," }, StringSplitOptions.None);

            if (parameters.Length < 2)
            {
                return;
            }

            string version = parameters[0];
            string actualVersion = parameters[1];

            // Reopens HKLM itself, so this method does not depend on init having run.
            if (is64bit)
            {
                HKLM = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            }
            else
            {
                HKLM = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            }
            string userpath = "SOFTWARE\\SolsaVik" + "\\" + currentUser;
            // Requires digits with at least one dotted group: "1.2.3" matches, while "1" or "v1.2"
            // do not, and then nothing is written.
            Regex rx = new Regex(@"^\d+(?:\.\d+)+$");

            RegistryKey dest_key = HKLM.OpenSubKey(dest, true);
            // When the main key is missing, the values go to a per-user subkey under it instead of
            // the main key.
            if (dest_key == null)
            {
                HKLM.CreateSubKey("SOFTWARE\\SolsaVik" + "\\" + currentUser);
                dest_key = HKLM.OpenSubKey(userpath, true);

                if (rx.Match(version).Length > 0)
                {
                    dest_key.SetValue("version", version);
                    dest_key.SetValue("actual-version", actualVersion);
                }
            }
            else
            {
                if (rx.Match(version).Length > 0)
                    {
                        dest_key.SetValue("version", version);
                        dest_key.SetValue("actual-version", actualVersion);
                    }
            }

            // HKLM is disposed here, so later registry calls need it reopened by init or another
            // UpdateVersion call.
            dest_key.Dispose();
            HKLM.Dispose();
        }
    }
}
