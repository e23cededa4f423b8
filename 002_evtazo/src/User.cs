using System;
using System.Management;
using System.Runtime.InteropServices;

namespace evtazo
{
    /// <summary>
    /// Finds the logged-on user name, either through WMI or through the Terminal Services session
    /// API.
    /// </summary>
    class User
    {
        [DllImport("Wtsapi32.dll", EntryPoint = "WTSQuerySessionInformation")]
        private static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, WtsInfoClass wtsInfoClass, out IntPtr ppBuffer, out int pBytesReturned);

        [DllImport("Wtsapi32.dll", EntryPoint = "WTSFreeMemory")]
        private static extern void WTSFreeMemory(IntPtr pointer);

        private static string _username = "";

        public static string CurrentUserName
        {
            get
            {
                if (string.IsNullOrEmpty(_username))
                {
                    return "";
                }

                string[] parts = _username.Split(new char[] { '\\' });
                if (parts.Length < 2)
                {
                    return _username.Trim();
                }

                return parts[1].Trim();
            }
            set
            {
                _username = value;
            }
        }

        /// <summary>
        /// Constructing an instance overwrites the shared static name for every caller.
        /// </summary>
        public User()
        {
            CurrentUserName = GetUsernameViaSystem();
        }

        /// <summary>
        /// Returns "SYSTEM" when the session has no user name or the query fails. A byte count of 1
        /// or less means an empty string, so it is treated as no user.
        /// </summary>
        public static string GetUsername(int sessionId, bool prependDomain = true)
        {
            IntPtr buffer;
            int bytesReturned;
            string username = "SYSTEM";

            if (WTSQuerySessionInformation(IntPtr.Zero, sessionId, WtsInfoClass.WTSUserName, out buffer, out bytesReturned) && bytesReturned > 1)
            {
                username = Marshal.PtrToStringAnsi(buffer);
                // The buffer is allocated by the API and has to be released with WTSFreeMemory,
                // not by the managed side.
                WTSFreeMemory(buffer);

                // The domain is prepended only when the second query also succeeds; otherwise the
                // bare user name is returned.
                if (prependDomain && WTSQuerySessionInformation(IntPtr.Zero, sessionId, WtsInfoClass.WTSDomainName, out buffer, out bytesReturned) && bytesReturned > 1)
                {
                    username = Marshal.PtrToStringAnsi(buffer) + "\\" + username;
                    WTSFreeMemory(buffer);
                }
            }

            return username;
        }

        /// <summary>
        /// Win32_ComputerSystem.UserName is null when no one is logged on at the console, which
        /// yields "".
        /// </summary>
        private string GetUsernameViaSystem()
        {
            ManagementScope scope = new ManagementScope("\\\\.\\root\\cimv2");
            ObjectQuery query = new ObjectQuery("SELECT * FROM Win32_ComputerSystem");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);

            foreach (ManagementObject computer in searcher.Get())
            {
                if (computer["UserName"] != null)
                {
                    return computer["UserName"].ToString();
                }
            }

            return "";
        }

        /// <summary>
        /// Values match the native WTS_INFO_CLASS positions and must not be renumbered.
        /// </summary>
        private enum WtsInfoClass
        {
            WTSUserName = 5,
            WTSDomainName = 7,
        }
    }
}
