using System;
using System.Runtime.InteropServices;

namespace evtazo.username
{
    /// <summary>
    /// P/Invoke declarations for the Remote Desktop session API.
    /// </summary>
    class Wtsapi32
    {
        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern int WTSEnumerateSessions(IntPtr hServer, int Reserved, int Version, ref IntPtr ppSessionInfo, ref int pCount);

        [DllImport("Wtsapi32.dll", EntryPoint = "WTSQuerySessionInformation")]
        public static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, WTS_INFO_CLASS wtsInfoClass, out IntPtr ppBuffer, out uint pBytesReturned);


        /// <summary>
        /// Memory returned by WTSEnumerateSessions and WTSQuerySessionInformation must be released
        /// here.
        /// </summary>
        [DllImport("wtsapi32.dll", ExactSpelling = true, SetLastError = false)]
        public static extern void WTSFreeMemory(IntPtr memory);
    }
}
