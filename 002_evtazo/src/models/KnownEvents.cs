namespace evtazo.models
{
    /// <summary>
    /// Event names and command strings exchanged over IPC. Their values must match the other side
    /// exactly.
    /// </summary>
    public class KnownEvents
    {
        /// <summary>
        /// Key under which a command's id is carried.
        /// </summary>
        public const string COMMAND_ID = "command-id";

        // confirmation events for admin-console 
        public const string COMMAND = "COMMAND";
        /// <summary>
        /// These two are sent by Check with a payload of "commandID,message".
        /// </summary>
        public const string COMMAND_PASSING = "COMMAND_PASSING";
        public const string COMMAND_FAILING = "COMMAND_FAILING";

        // Required for enable-auto-update event
        public const string ENABLE_AU = "enable-auto-update";
        // Required for force-start-auto-update event
        public const string FORCE_START_UPDATE_PROCESS = "force-start-auto-update";

        // Required for disable-auto-update event
        public const string DISABLE_AU = "disable-auto-update";

        // Required for change-AU-interval event
        public const string CHANGE_AU_INTERVAL = "change-AU-interval";

        // Required for change-AU-url event
        public const string SET_AU_URL = "change-AU-url";

        public const string AU_STATE = "AU_STATE";

        public const string AUTO_UPDATE = "AUTO_UPDATE";

    }
}
