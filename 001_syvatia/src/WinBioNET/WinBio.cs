/*
 * Wraps winbio.dll's unit enumeration: the native call fills one unmanaged array of unit schemas,
 * which is copied element by element into managed structs, and the array is then handed back to
 * the library to be freed.
 */
using System;
using System.Runtime.InteropServices;
using WinBioNET.Enums;

namespace WinBioNET
{
    /// <summary>
    /// Calls into the Windows Biometric Framework (winbio.dll).
    /// </summary>
    public class WinBio
    {
        [DllImport("winbio.dll", EntryPoint = "WinBioEnumBiometricUnits")]
        private static extern int EnumBiometricUnits(WinBioBiometricType factor, out IntPtr unitSchemaArray, out int unitCount);

        [DllImport("winbio.dll", EntryPoint = "WinBioFree")]
        private static extern int Free(IntPtr address);

        /// <summary>
        /// Lists the units of one biometric factor; a failing HRESULT throws.
        /// </summary>
        public static WinBioUnitSchema[] EnumBiometricUnits(WinBioBiometricType factor)
        {
            IntPtr pointer;
            int count;
            // A failing HRESULT throws here, before the try block, so the finally runs only after
            // a successful call.
            Marshal.ThrowExceptionForHR(EnumBiometricUnits(factor, out pointer, out count));

            try
            {
                WinBioUnitSchema[] units = new WinBioUnitSchema[count];
                int size = Marshal.SizeOf(typeof(WinBioUnitSchema));
                for (int i = 0; i < count; i++)
                {
                    // Elements sit back to back, so element 2 starts at pointer + 2 * size.
                    units[i] = (WinBioUnitSchema)Marshal.PtrToStructure(pointer + i * size, typeof(WinBioUnitSchema));
                }
                return units;
            }
            finally
            {
                if (pointer != IntPtr.Zero) Free(pointer);
            }
        }
    }
}
