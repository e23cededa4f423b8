/*
 * Reads or writes a single registry value and reports the outcome as text on the console.
 * RegistryQuery opens one of four hives and prints the value, formatting DWORD and QWORD data as
 * lowercase hex unless told otherwise. Registry_HKCU writes a typed value under HKEY_CURRENT_USER,
 * creates the subkey when needed, and prints 1 or 0. Both methods choose the 64-bit view on 64-bit
 * Windows, strip double quotes from the path, and take their options from environment variables.
 */
using System;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using System.Runtime.Remoting.Metadata.W3cXsd2001;

namespace syvatia
{
    public class Registry_Util
    {
        /// <summary>
        /// Set once when the type loads. On 64-bit Windows both methods open the 64-bit view, so a
        /// 32-bit process is not redirected to the WOW6432Node subtree.
        /// </summary>
        static bool is64bit = Environment.Is64BitOperatingSystem;
        /// <summary>
        /// Read once when the class is first used, so changing the variable later in the same
        /// process has no effect. Only the exact value "string" switches numeric output to decimal.
        /// </summary>
        static string REGISTRY_OUTPUT_TYPE = Environment.GetEnvironmentVariable("REGISTRY_OUTPUT_TYPE");
        static RegistryKey HKCU;

        public static void RegistryQuery(string HIVE, string path, string key)
        {
            RegistryView view = RegistryView.Registry32;
            RegistryHive hive = RegistryHive.CurrentUser;

            if (is64bit) { view = RegistryView.Registry64; }

            // A hive name that matches no case leaves the CurrentUser default.
            switch (HIVE)
            {
                case "HKEY_LOCAL_MACHINE":
                case "HKLM":
                    hive = RegistryHive.LocalMachine;
                    break;

                case "HKEY_USERS":
                case "HKU":
                    hive = RegistryHive.Users;
                    break;

                case "HKEY_CURRENT_CONFIG":
                case "HKCC":
                    hive = RegistryHive.CurrentConfig;
                    break;

                case "HKEY_CURRENT_USER":
                case "HKCU":
                    hive = RegistryHive.CurrentUser;
                    break;
            }

            // The pattern matches a literal double quote, so a quoted path with trailing spaces
            // such as "Software\App" becomes Software\App.
            Regex cleanPath = new Regex(@"""");
            path = cleanPath.Replace(path, "").Trim();

            RegistryKey r = RegistryKey.OpenBaseKey(hive, view);
            // OpenSubKey returns null for a missing path; the GetValue call below then throws, and
            // the catch reports it.
            RegistryKey rk = r.OpenSubKey(path);

            try
            {
                // Read on every call. Existence mode prints 1 when the value is present and an
                // error line otherwise, and never prints the data itself.
                bool CHECK_FOR_EXISTENCE = (Environment.GetEnvironmentVariable("CHECK_FOR_EXISTENCE") == "true");
                object userProperty = rk.GetValue(key);

                if (userProperty != null && CHECK_FOR_EXISTENCE)
                {
                    Console.WriteLine("1");
                }
                else if (CHECK_FOR_EXISTENCE)
                {
                    Console.Error.WriteLine("Unable to find \"" + path + "\"");
                }
                else
                {
                    // GetValueKind throws when the value is missing, and the catch reports that as
                    // an error line.
                    RegistryValueKind type = rk.GetValueKind(key);

                    if (type.ToString() == "DWord")
                    {
                        if (REGISTRY_OUTPUT_TYPE == "string")
                        {
                            Console.WriteLine(userProperty);
                        }
                        else
                        {
                            // DWORD data comes back as an int, so 255 prints as 0xff and -1 prints
                            // as 0xffffffff.
                            int value = Convert.ToInt32(userProperty);
                            string hex = value.ToString("X").ToLower();
                            Console.WriteLine("0x{0}", hex);
                        }
                    }
                    else if (type.ToString() == "QWord")
                    {
                        if (REGISTRY_OUTPUT_TYPE == "string")
                        {
                            Console.WriteLine(userProperty);
                        }
                        else
                        {
                            // QWORD data is handled the same way with a long, so 4096 prints as
                            // 0x1000.
                            long value = Convert.ToInt64(userProperty);
                            string hex = value.ToString("X").ToLower();
                            Console.WriteLine("0x{0}", hex);
                        }
                    }
                    else
                    {
                        Console.WriteLine(userProperty);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Could not get subkey \"{0}\" from \"{1}\". ERROR: {2}", key, path, ex.Message);
            }

            if (rk != null)
            {
                rk.Dispose();
            }

            r.Dispose();
        }



        /// <summary>
        /// Writes value under HKEY_CURRENT_USER\path as the given reg.exe type name and creates the
        /// subkey when it does not exist. It prints 1 on stdout on success, or 0 on stderr on
        /// failure.
        /// </summary>
        public static void Registry_HKCU(string path, string key, string type, string value)
        {
            if (is64bit)
                HKCU = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
            else
                HKCU = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);

            Regex cleanPath = new Regex(@"""");
            path = cleanPath.Replace(path, "").Trim();

            // Opened writable; the result is null when the subkey does not exist yet.
            RegistryKey key_ = HKCU.OpenSubKey(path, true);

            // A type name outside the six listed keeps the DWORD default, so the value must then
            // convert to a number.
            RegistryValueKind type_ = RegistryValueKind.DWord;
            switch (type)
            {
                case "REG_DWORD":
                    type_ = RegistryValueKind.DWord;
                    break;

                case "REG_BINARY":
                    type_ = RegistryValueKind.Binary;
                    break;

                case "REG_EXPAND_SZ":
                    type_ = RegistryValueKind.ExpandString;
                    break;

                case "REG_SZ":
                    type_ = RegistryValueKind.String;
                    break;

                case "REG_MULTI_SZ":
                    type_ = RegistryValueKind.MultiString;
                    break;

                case "REG_QWORD":
                    type_ = RegistryValueKind.QWord;
                    break;
            }

            if (key_ == null)
            {
                try
                {
                    // CreateSubKey's handle is closed at once, and the key is reopened writable
                    // below, so both branches then write through key_.
                    HKCU.CreateSubKey(path).Dispose();

                    key_ = HKCU.OpenSubKey(path, true);
                    key_.SetValue(key, ToKind(value, type_), type_);
                    Console.WriteLine("1");

                }
                catch
                {
                    // Any failure, including a value that cannot convert to the chosen kind, is
                    // reported only as 0, without the exception message.
                    Console.Error.WriteLine("0");
                }
            }
            else
            {

                try
                {
                    key_.SetValue(key, ToKind(value, type_), type_);
                    Console.WriteLine("1");
                }
                catch
                {
                    Console.Error.WriteLine("0");
                }
            }

            // The static HKCU field is reassigned on every call and disposed here.
            HKCU.Dispose();
            if (key_ != null)
            {
                key_.Dispose();
            }
        }

        /// <summary>
        /// The data in reg.exe's form: hex digits for REG_BINARY (e.g. "01ff"), strings separated
        /// by \0 for REG_MULTI_SZ (e.g. "a\0b"); the other kinds convert the string themselves.
        /// </summary>
        private static object ToKind(string value, RegistryValueKind kind)
        {
            if (kind == RegistryValueKind.Binary)
                return SoapHexBinary.Parse(value).Value;
            if (kind == RegistryValueKind.MultiString)
                return value.Split(new[] { @"\0" }, StringSplitOptions.None);
            return value;
        }
    }
}
