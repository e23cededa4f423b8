using System.Collections.Generic;

namespace evtazo
{
    /// <summary>
    /// Looks up a command id sent by the desktop app. Only the ids listed here are valid; for any
    /// other, Valid is false and CommandID still holds the id as given.
    /// </summary>
    class SanitizeCommand
    {
        /// <summary>
        /// Each id maps to its command type and, for a fix, the Fix method that runs it.
        /// </summary>
        private static Dictionary<string, string[]> Commands = new Dictionary<string, string[]>
        {
            { "AOUE", new[] { "fix", "Autoupdate" } },
            { "FWEN", new[] { "fix", "Firewall" } },
            { "PRWC", new[] { "fix", "PasswordRequiredFromSleep" } },
            { "PSEN", new[] { "fix", "EnablePasswordRequired" } },
            { "DSKE", new[] { "check", "" } },
        };

        public bool Valid { get; }
        public string CommandType { get; }
        public string TargetFunction { get; }
        public string CommandID { get; }

        public SanitizeCommand(string cmdName)
        {
            CommandID = cmdName;

            string[] command;
            if (cmdName != null && Commands.TryGetValue(cmdName, out command))
            {
                Valid = true;
                CommandType = command[0];
                TargetFunction = command[1];
            }
        }
    }
}
