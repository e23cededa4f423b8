/*
 * Lets any code push a message toward the Electron client: ElectronIPC raises OnElectronIPCEvent,
 * and IPCServer's constructor handles that event by sending the message down the pipe.
 */
using System;

namespace evtazo
{
    public class AppEvents
    {
        public delegate void AppEventHandler(bool s);

        public delegate void ElectronEventHandler(string eventName, string eventMsg, string errorMsg);

        public event AppEventHandler OnAppRestarted;

        public event ElectronEventHandler OnElectronIPCEvent;

        public void ElectronIPC(string eventName, string eventMsg, string errorMsg = "")
        {
            // With no subscriber, the null-conditional call does nothing and the message is
            // dropped.
            OnElectronIPCEvent?.Invoke(eventName, eventMsg, errorMsg);
        }
    }

    public class AppEventArgs : EventArgs
    {
        private string EventInfo;

        public AppEventArgs(string Text)
        {
            EventInfo = Text;
        }

        public string GetInfo()
        {
            return EventInfo;
        }
    }
}
