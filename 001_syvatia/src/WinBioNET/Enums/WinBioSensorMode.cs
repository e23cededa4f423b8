namespace WinBioNET.Enums
{
    /// <summary>
    /// WINBIO_SENSOR_MODE values, as stored in a sensor's registry key.
    /// </summary>
    public enum WinBioSensorMode
    {
        Unknown = 0,
        Basic = 1,
        Advanced = 2,
        Navigation = 3,
        Sleep = 4
    }
}
