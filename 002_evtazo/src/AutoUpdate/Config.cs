using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using SolsaVik.Shared;

namespace evtazo.AutoUpdate
{
    /// <summary>
    /// Builds the update settings from config.csv, app.asar and the installer version in the
    /// registry.
    /// </summary>
    class Config
    {
        public string region { get; set; }
        public string env { get; set; }
        public string endpoint { get; set; }
        public string version { get; set; }
        public string buildNumber { get; set; }

        private string pfiles { get; set; }



        public Config()
        {
            buildNumber = "";
            version = "";
            env = "";
            region = "";

            pfiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

            if (!Environment.Is64BitOperatingSystem)
            {
                pfiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            }

            var asarConfig = GetConfigFromAsar();


            string configCSVPath = pfiles + @"\CyberSmart\config.csv";

            if (File.Exists(configCSVPath))
            {

                // A file with no comma at all leaves env empty. Field 1 is the environment and
                // field 6 is the region.
                string[] fields = File.ReadAllText(configCSVPath).Split(',');
                if (fields.Length > 1) env = fields[1];


                if (fields.Length > 6)
                {
                    // normal path
                    region = fields[6].ToLowerInvariant().Trim();

                    // A valid region is exactly two word characters, such as "eu"; anything else
                    // could point updates at a host that does not exist.
                    Regex rgx = new Regex(@"^\w{2}$");

                    // It's possible to brick the installation, by region to something invalid at any level. So let's check
                    if (!rgx.Match(region).Success)
                    {
                        // csv config is not sane. lets use the asar config
                        LogWriter.Capture("Unable to get region from CSV config. Using existing app.asar", "warn");
                        if (!String.IsNullOrEmpty(asarConfig.Region))
                        {
                            region = asarConfig.Region;
                        } else
                        {
                            LogWriter.Capture("Unable to get region from asarConfig", "warn");
                        }
                        
                    }
                }
                else
                {
                    if (!String.IsNullOrEmpty(asarConfig.Region))
                    {
                        region = asarConfig.Region;
                    }
                }

                // The endpoint is set only when config.csv exists; otherwise it stays null.
                string prefix = "nuts";
                if (env == "staging")
                {
                    prefix = "nuts-staging";
                }

                endpoint = "https://" + prefix + ".solsavik.example";
            }

            string cliEndpoint = Program.CLIConfig?.GetParam("AutoUpdateUrl");
            if (!string.IsNullOrEmpty(cliEndpoint)) endpoint = cliEndpoint.TrimEnd('/');

            // Returns null here would throw at the Length check in ValidateVersion.
            var registryVersion = Utils.GetSolsaVikInstallerProp("DisplayVersion");

            version = ValidateVersion(registryVersion, asarConfig.Version);

        }

        /// <summary>
        /// The registry version is preferred when it parses, and the result is normalised, so
        /// "1.2.3" stays "1.2.3". It falls back to the asar version when the registry value is
        /// empty or cannot be parsed.
        /// </summary>
        private string ValidateVersion(string registryVersion, string asarVersion)
        {
            string actualVersion;

            if (registryVersion.Length > 0)
            {
                try
                {
                    actualVersion = Version.Parse(registryVersion).ToString();
                } catch (Exception e)
                {
                    LogWriter.Capture("Unable to validate version from registry", "warn", e);
                    actualVersion = asarVersion;
                }
            }
            else
            {
                return asarVersion;
            }

            return actualVersion;
         }

        private AsarConfig GetConfigFromAsar()
        {
            LogWriter.Capture("Reading config from asar", "info");
            AsarConfig result = new AsarConfig();

            LogWriter.Capture("Getting election app version", "info");

            string asarPath = pfiles + @"\CyberSmart\resources\app.asar";
            Regex regionRegex = new Regex(@"\s\*\sRegion=(\w+)");
            Regex buildRegex = new Regex(@"\s\*\sBuild=(\w+)");
            Regex versionRegex = new Regex(@"\s\*\sVersion=(\d+\.\d+\.\d+)");
            Regex envRegex = new Regex(@"\s\*\sEnvironment=(\w+)");
            // Reading stops at this marker line so that the rest of the large archive is not
            // scanned.
            Regex endMarkerRegex = new Regex(@"\s\*\sThis file, application");

            if (!File.Exists(asarPath))
            {
                LogWriter.Capture("app.asar does not exist to detect version/envrionment. Checking config.csv", "warn");
                return result;
            }
            
            using (StreamReader sr = new StreamReader(asarPath))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    var versionMatch = versionRegex.Match(line);
                    var regionMatch = regionRegex.Match(line);
                    var buildMatch = buildRegex.Match(line);
                    var envMatch = envRegex.Match(line);
                    var endMarkerMatch = endMarkerRegex.Match(line);
                    
                    if (endMarkerMatch.Success)
                    {
                        //done
                        break;
                    }

                    if (buildMatch.Success)
                    {

                        result.BuildNumber = buildMatch.Groups[1].Value;
                        LogWriter.Capture($"Detected app build number at \"{result.BuildNumber}\"", "info");
                        Program.SentryClient.AddTag("Electron app: Build number", result.BuildNumber);
                    }

                    if (envMatch.Success)
                    {

                        result.Env = envMatch.Groups[1].Value;
                        LogWriter.Capture($"Detected app env at \"{result.Env}\"", "info");
                        Program.SentryClient.AddTag("Electron app: Environment", result.Env);
                    }

                    if (regionMatch.Success)
                    {

                        result.Region = regionMatch.Groups[1].Value;
                        LogWriter.Capture($"Detected app region at \"{result.Region}\"", "info");
                        Program.SentryClient.AddTag("Electron app: region", result.Region);
                    }

                    if (versionMatch.Success)
                    {
                        result.Version = versionMatch.Groups[1].Value;
                        LogWriter.Capture($"Detected app version at \"{result.Version}\"", "info");
                        Program.SentryClient.AddTag("Electron app: Version", result.Version);
                    }
                }
            }

            return result;

        }

        /// <summary>
        /// All fields stay null when app.asar is missing or has no matching lines.
        /// </summary>
        private class AsarConfig
        {
            public string Region
            {
                get; set;
            }
            public string Env
            {
                get; set;
            }
            public string BuildNumber
            {
                get; set;
            }
            public string Version
            {
                get; set;
            }
        }

    }
}
