using System;

namespace Pipe.Interfaces
{
    /// <summary>
    /// A named-pipe server that exchanges UTF-8 text messages with its connected clients.
    /// </summary>
    public interface IPipeServer
    {
        event EventHandler Connect;
        event EventHandler Disconnect;
        event EventHandler<MessageEventArgs> MessageReceived;
        event EventHandler UnableToConnect;
        event PipeErrorEventHandler PipeError;

        void Open();
        void SendMessage(string message);
        void CleanUpInstances();
    }
}
