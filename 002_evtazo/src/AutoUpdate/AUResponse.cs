namespace evtazo.AutoUpdate
{
    /// <summary>
    /// Pairs the update decision with the request it came from.
    /// </summary>
    class AUResponse
    {
        public bool updateAvailable = false;
        public AURequest request { get; set; }


    }
}
