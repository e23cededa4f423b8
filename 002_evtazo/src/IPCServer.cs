/*
 * Runs the named-pipe server that links the service to the Electron client. Incoming text of the
 * form "EVENT:payload" is split on ':' and dispatched: fix commands go to Fix.Execute, other
 * commands go to the check runner, and auto-update events go to Program. Outgoing messages, from
 * fixes or from AppEvents.ElectronIPC, are sent as "EVENT:payload" only while a client is
 * connected; otherwise they are dropped. A static flag holds the connection state and is set by
 * the pipe's connect, disconnect and unable-to-connect events.
 */
using System;
using Pipe;
using SolsaVik.Shared;
using evtazo.models;

namespace evtazo
{
    class IPCServer
    {
        /// <summary>
        /// The client must open a pipe with this same name.
        /// </summary>
        private static string AppServerName = "SolsaVik.service";
        private static PipeServer Server;
        /// <summary>
        /// Static, so every IPCServer instance shares one connection state and one PipeServer.
        /// </summary>
        private static bool _isServerConnected;

        private static bool IsServerConnected
        {
            get {
                return _isServerConnected;
            }

            set {
                if (value == _isServerConnected) return;
                _isServerConnected = value;
            }
        }

        /// <summary>
        /// The pipe is opened before the handler is subscribed, so messages raised through
        /// AppEvents before construction finishes are not forwarded. The event name is upper-cased
        /// and errorMsg always follows a comma, e.g. ("done","ok","") sends "DONE:ok,".
        /// </summary>
        public IPCServer()
        {
            SetupServer();
            Server.Open();

            Program.AppEvents.OnElectronIPCEvent += (string eventName, string eventMsg, string errorMsg) =>
            {
                this.SendEvent(eventName.ToUpperInvariant(), eventMsg + "," + errorMsg);
            };
        }

        void SetupServer()
        {
            LogWriter.Capture("Creating IPC connection");
            Server = new PipeServer(AppServerName, 2);
            // Handlers are attached before the constructor calls Open, so no early connect or
            // message is missed.
            Server.Connect += ServerOnConnect;
            Server.Disconnect += ServerOnDisconnect;
            Server.MessageReceived += ServerOnMessageReceived;
            Server.UnableToConnect += OnUnableToConnect;
            Server.PipeError += OnPipeError;
        }

        private void OnPipeError(object sender, System.IO.IOException error)
        {
            LogWriter.Capture("Encountered pipe error. " + error.Message, "warn");
            Console.WriteLine(error.StackTrace);
        }

        private void ServerOnConnect(object sender, EventArgs args)
        {
            IsServerConnected = true;
            Console.WriteLine("Server on connect");
            LogWriter.Capture("IPC connected");
        }

        private void OnUnableToConnect(object sender, EventArgs args)
        {
            IsServerConnected = false;
            LogWriter.Capture("Service unable to connect pipe", "error");
        }

        private void ServerOnDisconnect(object sender, EventArgs args)
        {
            IsServerConnected = false;
            Console.WriteLine("Server disconnect\r\n");
            LogWriter.Capture("IPC disconnected", "warn");
        }

        void ServerOnMessageReceived(object sender, MessageEventArgs args)
        {
            if (args == null) return;

            var electronMessage = args.Message;
            LogWriter.Debug("IPC: " + electronMessage);

            // Split keeps every ':'-separated part but only the first two are used, so
            // "COMMAND:a:b" dispatches the command text "a".
            var electronMessages = electronMessage.Trim().Split(':');

            if (electronMessages.Length < 2)
            {
                LogWriter.Capture("IPC message ignored: unexpected format", "warn");
                return;
            }

            string eventName = electronMessages[0].Trim();
            string cmdName = electronMessages[1].Trim();
            
            LogWriter.Capture("IPC message: " + eventName + " -- " + cmdName);

            // Unknown event names fall through the switch and are ignored.
            switch (eventName)
            {
                case KnownEvents.COMMAND:
                {
                    SanitizeCommand command = new SanitizeCommand(cmdName);
                    HandleCommandResponse(command);
                    break;
                }
                    
                case KnownEvents.ENABLE_AU:
                    Program.StartAutoUpdate(false);
                    break;
                case KnownEvents.DISABLE_AU:
                    Program.DisableAutoUpdate();
                    break;
                case KnownEvents.CHANGE_AU_INTERVAL:
                    // The second part is passed on as the interval text, without parsing.
                    Program.ModifyAU("update-interval", cmdName);
                    break;
                case KnownEvents.FORCE_START_UPDATE_PROCESS:
                    Program.StartAutoUpdate(true);
                    break;
            }
        }

        void HandleCommandResponse(SanitizeCommand command)
        {
            // Any valid command whose type is not "fix" runs as a check.
            if (command.Valid)
            {
                if (command.CommandType == "fix")
                {
                    Fix.Execute(this, command.TargetFunction, command.CommandID);
                    return;
                }

                evtazo.Check.Check.ExecuteCheck(command.CommandID, false);
            }
            else
            {
                SendEvent(KnownEvents.COMMAND_FAILING, command.CommandID +",command does not exist");
            }
        }

        public void SendEvent(string eventName, object result)
        {
            // Nothing is queued; a message sent while disconnected is lost.
            if (IsServerConnected)
            {
                Server.SendMessage($"{eventName}:{result}");
            }
        }

        /// <summary>
        /// Releases the pipe instances held by the shared static server.
        /// </summary>
        public void Cleanup()
        {
            LogWriter.Capture("Cleaning up IPC connections");
            Server.CleanUpInstances();
        }
    }
}
