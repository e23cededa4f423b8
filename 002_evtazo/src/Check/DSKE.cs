using System;
using System.Collections.Generic;
using System.IO;
using System.Management;

namespace evtazo.Check
{
    /// <summary>
    /// Checks that BitLocker protects the system drive. It tries WMI first and falls back to
    /// PowerShell.
    /// </summary>
    public class DSKE : AppCheck
    {
        /// <summary>
        /// The drive is kept as "C:" with the backslash removed, the form used by both the WMI
        /// DriveLetter value and -MountPoint.
        /// </summary>
        private string primaryDrive = Path.GetPathRoot(Environment.SystemDirectory).Replace(@"\", "");

        private CheckResult CheckViaWMI()
        {
            CheckResult res = new CheckResult();
            try
            {
                // Set WMI path
                ManagementPath WMIPath = new ManagementPath(@"\ROOT\CIMV2\Security\MicrosoftVolumeEncryption");
                WMIPath.ClassName = "Win32_EncryptableVolume";

                // Set scope
                ManagementScope WMIScope = new ManagementScope(WMIPath);
                WMIPath.Server = Environment.MachineName;

                // Connect
                ManagementClass WMIClass = new ManagementClass(WMIScope, WMIPath, new ObjectGetOptions());

                // Pull instances
                ManagementObjectCollection WMIInstances = WMIClass.GetInstances();


                // A failing volume sets altMessage only while the system drive has not passed.
                foreach (ManagementObject volume in WMIInstances)
                {
                    // Volumes without a drive letter (recovery, EFI) give null, which matches no drive.
                    string driveLetter = volume["DriveLetter"]?.ToString();
                    // ProtectionStatus 1 means protection is on.
                    int protectionStatus = Convert.ToInt32(volume["ProtectionStatus"].ToString());

                    if (driveLetter == primaryDrive && protectionStatus == 1)
                    {
                        res.passing = true;
                        res.altMessage = "Bitlocker is enabled";
                    }
                    else if (!res.passing)
                    {
                        res.altMessage = "BitLocker is not enabled on this computer";
                    }
                }


            }
            catch (System.Exception)
            {
                res.altMessage = "Unable to detect if system drive is encrypted";
            }


            return res;
        }

        private CheckResult CheckViaPowershell()
        {
            CheckResult res = new CheckResult();
            System.Diagnostics.Process cmd = new System.Diagnostics.Process();
            System.Diagnostics.ProcessStartInfo psInfo = new System.Diagnostics.ProcessStartInfo();
            psInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            psInfo.FileName = "powershell.exe";
            psInfo.Arguments = $" Get-BitLockerVolume  -MountPoint \"{primaryDrive}\" | Format-List";

            psInfo.CreateNoWindow = true;


            cmd.EnableRaisingEvents = true;
            cmd.StartInfo = psInfo;
            cmd.StartInfo.UseShellExecute = false;
            cmd.StartInfo.RedirectStandardError = true;
            cmd.StartInfo.RedirectStandardOutput = true;
            cmd.Start();
            // Standard error is drained in the background, so a long error output can't block the wait.
            cmd.BeginErrorReadLine();

            // Waiting for exit before reading stdout relies on the Format-List output being small
            // enough to fit in the pipe buffer.
            cmd.WaitForExit();
            string stdOutput = cmd.StandardOutput.ReadToEnd();
            if (cmd.ExitCode == 0 && stdOutput.Length > 0)
            {
                string[] split = stdOutput.Split(new char[] { '\n' });
                Dictionary<string, string> properties = new Dictionary<string, string>();

                for (int i = 0; i < split.Length; i++)
                {

                    string line = split[i].Trim();
                    if (line.Contains(":"))
                    {
                        // Each "Name : Value" line is split on the first and any later colon, so
                        // only the text between the first and second colon is kept as the value.
                        string[] split2 = line.Split(new char[] { ':' });
                        properties[split2[0].Trim()] = split2[1].Trim();
                    }
                }
                // Output without a ProtectionStatus line counts as not detected.
                if (properties.ContainsKey("ProtectionStatus") && properties["ProtectionStatus"] == "On")
                {
                    res.passing = true;
                    res.altMessage = "Bitlocker is enabled";
                }
                else
                {
                    res.altMessage = "Unable to detect if system drive is encrypted";
                }

            }

            cmd.Dispose();
            return res;
        }


        /// <summary>
        /// Reports the WMI result only when it passes. Otherwise the PowerShell result is returned
        /// and the WMI message is dropped.
        /// </summary>
        public CheckResult Execute()
        {
            CheckResult wmiResult = CheckViaWMI();
            if (wmiResult.passing) return wmiResult;

            return CheckViaPowershell();
        }

    }
}
