/*
 * Static helpers for the update cycle, sharing no state: they remove stale installer files from
 * the temp folder, decide whether the feed's version is newer, check a downloaded MSI against its
 * SHA-512 hash and read the installed product's properties from the Windows Installer registry
 * area. AutoUpdater calls ParseUpdate during the check and ValidateFile after download. It calls
 * CleanUpOldInstallers and GetSolsaVikInstallerProp while preparing the install.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using evtazo;
using evtazo.models;
using SolsaVik.Shared;

namespace evtazo.AutoUpdate
{
    class Utils
    {
        /// <summary>
        /// Deletes each temp-folder file whose path contains the installer prefix and ends in .msi,
        /// except the one whose name equals the current installer's. For example, with current
        /// X-42.msi, X-17.msi is deleted and X-42.msi is kept.
        /// </summary>
        public static void CleanUpOldInstallers(string currentInstaller)
        {
            LogWriter.Capture("Cleaning up old files", "info");
            var path = System.IO.Path.GetTempPath();
            var currentInstallerName = System.IO.Path.GetFileName(currentInstaller);
            IEnumerable<string> files = null;
            try
            {
                files = Directory.EnumerateFiles(path);
            } catch (Exception e)
            {
                // An unreadable temp folder ends the cleanup without throwing, so the install
                // still proceeds.
                LogWriter.Capture("Unable to enumerate temp directory. Error: " + e.StackTrace, "info");
                return;
            }

            if(files != null) {
              foreach (var file in files)
              {
                  var shouldRemove = false;
                  if (file.Contains("SolsaVik") && IsMSI(file))
                  {
                      shouldRemove = System.IO.Path.GetFileName(file) != currentInstallerName;
                  }

                  if (shouldRemove) {
                      LogWriter.Capture("Removing " + file, "info");
                      try
                      {
                          File.Delete(file);
                      } catch (Exception e)
                      {
                          // A failed delete, such as a file still in use, is logged and the loop
                          // continues with the remaining files.
                          LogWriter.Capture("Unable to remove " + file + ". Error: " + e.StackTrace, "info");
                      }
                  }
              }
            }
        }

        /// <summary>
        /// Case-insensitive suffix match, so .MSI counts as well.
        /// </summary>
        private static bool IsMSI(string fpath)
        {
            var regex = new Regex(@"\.msi$", RegexOptions.IgnoreCase);
            if (regex.Match(fpath).Success)
            {
                return true;
            }

            return false;
        }

        public static bool ParseUpdate(string updateResponse, string currentInstalledVersion, string currentInstallBuildNumber)
        {
            var updateVersionSplit = updateResponse.Split(' ');
            var remoteVersion = updateVersionSplit[0];


            var current = currentInstalledVersion;
            if (!string.IsNullOrEmpty(currentInstallBuildNumber))
            {
                current += $".{currentInstallBuildNumber}";
            }
            Version localVersion = Version.Parse(current);
            Version onlineVersion = Version.Parse(remoteVersion);

            if (onlineVersion.CompareTo(localVersion) > 0)
            {
                LogWriter.Capture("New MSI update is available. Current installed: " + currentInstalledVersion + ", Remote: " + remoteVersion, "info");
                return true;
            }
            LogWriter.Capture("No MSI update is available", "info");
            return false;
        }

        /// <summary>
        /// Opening with FileShare.None fails while any other handle is open, which counts as
        /// locked; a missing file also raises an IOException subclass, so it reports true as well.
        /// </summary>
        static bool IsFileLocked(string fileName)
        {
            try
            {
                using (FileStream inputStream = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.None))
                    inputStream.Close();
            }
            catch (IOException)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Hashes the file with SHA-512 into lowercase hex without dashes and compares it exactly
        /// with expectedHash, so the feed must send lowercase hex. On a mismatch it sends an ERROR
        /// event quoting the first eight characters of each hash and returns false.
        /// </summary>
        public static async Task<bool> ValidateFile(string targetMSIFile, string expectedHash)
        {
            return await Task.Run(() =>
            {
              if(IsFileLocked(targetMSIFile)) {
                LogWriter.Capture(@"Target MSI file  """ + targetMSIFile + @""" is locked and/or inaccessable", "error");
                return false;
              }
              LogWriter.Capture("Verifying MSI", "info");
              using (var sha = SHA512.Create())
              {
                  using (var stream = File.OpenRead(targetMSIFile))
                  {
                      string currentFileShasum = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLower();
                      if (currentFileShasum == expectedHash)
                      {
                          LogWriter.Capture("MSI verified", "info");
                          return true;
                      }
                      else
                      {
                          var expectedHashSliced = expectedHash.Substring(0, 8);
                          var gotHashSliced = currentFileShasum.Substring(0, 8);
                          var msg = @"Hashes did not match. Expected: """ + expectedHashSliced + @""", Got: """ + gotHashSliced + @"""";
                          Program.AppEvents.ElectronIPC(KnownEvents.AUTO_UPDATE, AUTypes.ERROR, msg);
                          return false;
                      }
                  }
              }
            });
        }

        /// <summary>
        /// Scans each Products subkey's InstallProperties for a Publisher equal to searchName,
        /// ignoring case, and returns the requested value. If several products match, the last one
        /// enumerated wins; with none it returns an empty string. For UninstallString, MsiExec.exe
        /// /I{GUID} becomes {GUID}, which AutoUpdater places after msiexec /X. Any exception, such
        /// as a missing base path, is logged and sent as an ERROR event, and the method returns an
        /// empty string.
        /// </summary>
        public static string GetSolsaVikInstallerProp(string propName)
        {
            LogWriter.Capture(@"Fetching prop """ + propName + @""" from registry", "info");
            string productGUID = String.Empty;
            var searchName = "SolsaVik Ltd";

            try
            {
                var path = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products";
                // The view follows the OS bitness, so a 32-bit process on 64-bit Windows still
                // reads the 64-bit registry.
                var base_reg = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine,
                    Environment.Is64BitOperatingSystem ? Microsoft.Win32.RegistryView.Registry64 : Microsoft.Win32.RegistryView.Registry32);

                var baseKey = base_reg.OpenSubKey(path);

                foreach (var key in baseKey.GetSubKeyNames())
                {
                    var items = baseKey.OpenSubKey($@"{key}\InstallProperties");

                    if (items != null)
                    {
                        if (string.Equals(Convert.ToString(items.GetValue("Publisher")), searchName, StringComparison.CurrentCultureIgnoreCase))
                        {
                            if (propName == "UninstallString")
                            {
                                productGUID = Convert.ToString(items.GetValue("UninstallString"));

                                // Quiet uninstall
                                productGUID = productGUID.Replace("/I", "");
                                productGUID = productGUID.Replace("MsiExec.exe", "").Trim();
                            } else
                            {
                                productGUID = Convert.ToString(items.GetValue(propName));
                            }
                        }
                        items.Dispose();
                    }
                }
                baseKey.Dispose();
                base_reg.Dispose();
                return productGUID;
            }
            catch (Exception err)
            {
                LogWriter.Capture(err.Message, "warn");
                Program.AppEvents.ElectronIPC("Unable to open Products base path", AUTypes.ERROR, err.StackTrace);
                return "";
            }
        }
    }
}
