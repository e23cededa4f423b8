using System;
using System.Net;

namespace evtazo.AutoUpdate
{
    /// <summary>
    /// Outcome of one update request. On failure, processError is set and statusCode stays 0.
    /// </summary>
    class AURequest
    {
        public Boolean updateAvailable = false;
        public Boolean downloaded = false;
        public int statusCode { get; set; }
        public WebException webError { get; set; }
        public Exception processError { get; set; }
        public string url { get; set; }
        public string targetMSILocation { get; set; }
        public string content { get; set; }

        public string expectedVersion { get; set; }
        public string expectedChecksum { get; set; }
        public string downloadURL { get; set; }
        public string installedVersion { get; set; }
        public string UpdateID { get; set; }


        /// <summary>
        /// Each request gets a fresh random UpdateID, so two requests never share one.
        /// </summary>
        public AURequest(string _url, string _targetMSILocation = "")
        {
            url = _url;
            targetMSILocation = _targetMSILocation;
            UpdateID = Guid.NewGuid().ToString();
        }


    }
}
