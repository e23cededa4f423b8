/*
 * Lists the fingerprint biometric units reported by WinBio.EnumBiometricUnits, printing their
 * count and then each unit's properties to the console.
 */
using System;
using WinBioNET.Enums;

namespace WinBioNET.Unused
{
    public class WinBioUnit
    {
        public static void EnumUnitIds()
        {
            WinBioUnitSchema[] units = WinBio.EnumBiometricUnits(WinBioBiometricType.Fingerprint);

            Console.WriteLine("Biometric units found: {0}", units.Length);

            // Each unit prints eleven unlabeled lines in a fixed order, so anything reading this
            // output must parse it by position.
            for (int i = 0; i < units.Length; i++)
            {
                Console.WriteLine(units[i].UnitId);
                Console.WriteLine(units[i].PoolType);
                Console.WriteLine(units[i].BiometricFactor);
                Console.WriteLine(units[i].SensorSubType);
                Console.WriteLine(units[i].Capabilities);
                Console.WriteLine(units[i].DeviceInstanceId);
                Console.WriteLine(units[i].Description);
                Console.WriteLine(units[i].Manufacturer);
                Console.WriteLine(units[i].Model);
                Console.WriteLine(units[i].SerialNumber);
                Console.WriteLine(units[i].FirmwareVersion);
            }
        }

    }

}
