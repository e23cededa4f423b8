namespace evtazo.Check
{
    /// <summary>
    /// passing defaults to false, so any path that never sets it reports a failure.
    /// </summary>
    public class CheckResult
    {
        public bool passing;
        public string altMessage { get; set; }
    }
}
