/*
 * Holds one sensor's settings as public fields whose names are the registry value names that the
 * base class reads and writes.
 */
using System;
using System.Runtime.CompilerServices;
using WinBioNET.Enums;

namespace WinBioNET.Configuration
{
    public class WinBioSensorKey : WinBioRegistryKeyBase
    {
        public WinBioSensorMode SensorMode;
        public int SystemSensor;
        public Guid DatabaseId;
        public string SensorAdapterBinary;
        public string EngineAdapterBinary;
        public string StorageAdapterBinary;
    }
}
