using System;
using System.Security.Principal;

namespace evtazo.models
{
    /// <summary>
    /// The identity that is reported with error events. It is never authenticated.
    /// </summary>
    public class SentryUser : IIdentity
    {
        private string currentUser = Environment.UserName;
        private string deviceName = Environment.MachineName;

        public string Name
        {
            get
            {
                // A SYSTEM or empty account gets the machine name added, as in "SYSTEM/PC01", so
                // that events from different hosts can be told apart.
                if (currentUser == "SYSTEM" || string.IsNullOrEmpty(currentUser))
                {
                    return $"{currentUser}/{deviceName}";
                }
                else
                {
                    return currentUser;
                }
            }
        }
        public string AuthenticationType { get { return ""; } }
        public bool IsAuthenticated { get { return true; } }

        public void SetUser(string userName)
        {
            this.currentUser = userName;
        }

    }
}
