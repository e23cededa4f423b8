namespace evtazo.AutoUpdate
{
    /// <summary>
    /// Status strings for the auto-update state. These fields are static but not constant, so they
    /// can be reassigned.
    /// </summary>
    public class AUTypes
    {
        public AUTypes()
        {
        }
        public static string CHECKING = "CHECKING";
        public static string DOWNLOADING = "DOWNLOADING";
        public static string UPDATE_AVAILABLE = "UPDATE_AVAILABLE";
        public static string NO_UPDATE = "NO_UPDATE";
        public static string ERROR = "ERROR";
        public static string INSTALLING = "INSTALLING";
    }
}
