namespace evtazo
{
    /// <summary>
    /// Holds the state of one Windows service as reported by checkService: whether it runs and
    /// whether it may start.
    /// </summary>
    public class ServiceResult
    {
        public bool isRunning { get; set; }
        public bool isEnabled { get; set; }

        public ServiceResult ()
        {

        }
    }
}
