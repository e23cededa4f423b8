/*
 * Parses command-line arguments of the form name=value, keeps only names from a fixed list, and
 * returns them by name, with an empty string for any name not given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolsaVik.Shared;

namespace evtazo
{
    class CLIConfig
    {
        private string[] AvailCommands;

        private Dictionary<string, string> Config;

        public CLIConfig(string[] CLIArgs)
        {
            // Names are matched case-sensitively, so autoupdateurl=x is ignored.
            AvailCommands = new[]
            {
                "AutoUpdateUrl",
                "StandAloneMode",
                "StartAutoUpdate",
                "IgnoreService",
                "ExecuteCheck"
            };

            Config = new Dictionary<string, string>();

            foreach (var parameter in CLIArgs)
            {
                // Arguments without '=' are skipped. Text after a second '=' is lost because only
                // parts[1] is kept, so "a=b=c" stores "b".
                if (!parameter.Contains('=')) continue;

                var parts = parameter.Split('=');
                var name = parts[0];
                var value = parts[1];
                if (AvailCommands.Contains(name))
                {
                    LogWriter.Debug("CLI config: " + name + ":" + value);
                    // Dictionary.Add throws ArgumentException if the same listed name appears
                    // twice, e.g. StandAloneMode=1 StandAloneMode=0.
                    Config.Add(name, value);
                }
            }
        }

        public string GetParam(string name)
        {
            // An absent name and one given as "name=" both return an empty string, so callers
            // cannot tell them apart.
            if (Config.ContainsKey(name)) return Config[name];
            return "";
        }
    }
}
