using evtazo.username;

namespace evtazo.username
{
    /// <summary>
    /// A managed copy of the session id and connect state, taken from a native session record so no
    /// native memory is kept.
    /// </summary>
    public class WtsSessionInfoSafe
    {
        private int _SessionId;
        private WTS_CONNECTSTATE_CLASS _WtsSessionState;

        public int SessionId { get { return _SessionId; } }
        public WTS_CONNECTSTATE_CLASS WtsSessionState { get { return _WtsSessionState; } }

        /// <summary>
        /// Protected, so instances come from From or from subclasses.
        /// </summary>
        protected WtsSessionInfoSafe(int sessionId, WTS_CONNECTSTATE_CLASS wtsConnectState)
        {
            _SessionId = sessionId;
            _WtsSessionState = wtsConnectState;
        }

        public static WtsSessionInfoSafe From(WTS_SESSION_INFO wtsSessionInfo)
        {
            return new WtsSessionInfoSafe(wtsSessionInfo.SessionID, wtsSessionInfo.State);
        }

    }
}
