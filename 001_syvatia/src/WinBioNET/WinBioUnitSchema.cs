/*
 * Managed mirrors of WINBIO_UNIT_SCHEMA and WINBIO_VERSION, laid out sequentially so
 * Marshal.PtrToStructure can copy one unit's fields straight from winbio.dll memory. Field order
 * and types must match the native layout.
 */
using System.Runtime.InteropServices;
using WinBioNET.Enums;

namespace WinBioNET
{
    /// <summary>
    /// WINBIO_UNIT_SCHEMA: one biometric unit as winbio.dll describes it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WinBioUnitSchema
    {
        public int UnitId;
        public int PoolType;
        public WinBioBiometricType BiometricFactor;
        public int SensorSubType;
        public int Capabilities;
        /// <summary>
        /// ByValTStr with SizeConst 256 is an inline buffer of 256 Unicode characters, not a
        /// pointer, so each such field adds to the struct size that WinBio uses as its stride.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string DeviceInstanceId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Description;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Manufacturer;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Model;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string SerialNumber;
        public WinBioVersion FirmwareVersion;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct WinBioVersion
    {
        public int MajorVersion;
        public int MinorVersion;

        public override string ToString()
        {
            // Major 2 and minor 1 give "2.1".
            return MajorVersion + "." + MinorVersion;
        }
    }
}
