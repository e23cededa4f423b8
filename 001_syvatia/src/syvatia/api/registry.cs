/*
 * Reads one registry value from HKLM or HKCU. On a 64-bit OS the 64-bit view is opened even from a
 * 32-bit process, so the read is not redirected to WOW6432Node. The value comes back as text.
 */
using System;
using Microsoft.Win32;

namespace syvatia.api.registry
{
    public interface IRegistryAPI
    {
        string GetLMValue(string path, string name);
        string GetCUValue(string path, string name);
    }

    /// <summary>
    /// Reads single values from the native registry view; a missing key or value gives null.
    /// </summary>
    public class RegistryAPI : IRegistryAPI
    {
        private static RegistryView View
        {
            get { return Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32; }
        }

        public string GetLMValue(string path, string name)
        {
            return GetValue(RegistryHive.LocalMachine, path, name);
        }

        public string GetCUValue(string path, string name)
        {
            return GetValue(RegistryHive.CurrentUser, path, name);
        }

        private static string GetValue(RegistryHive hive, string path, string name)
        {
            using (RegistryKey root = RegistryKey.OpenBaseKey(hive, View))
            using (RegistryKey key = root.OpenSubKey(path))
            {
                // A missing key or value gives null. A DWORD 5 becomes "5", while a multi-string
                // becomes its type name, "System.String[]".
                return key?.GetValue(name)?.ToString();
            }
        }
    }
}
