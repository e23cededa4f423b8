/*
 * Biometric factor codes handed to winbio.dll; each value is a different single bit.
 */
namespace WinBioNET.Enums
{
    /// <summary>
    /// WINBIO_BIOMETRIC_TYPE values.
    /// </summary>
    public enum WinBioBiometricType
    {
        FacialFeatures = 0x00000002,
        Voice = 0x00000004,
        Fingerprint = 0x00000008,
        Iris = 0x00000010
    }
}
