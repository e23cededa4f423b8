using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using Pipe.Interfaces;

namespace Pipe
{
    public delegate void PipeErrorEventHandler(object sender, IOException error);

    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }

    /// <summary>
    /// Serves up to maxInstances clients at once on one pipe name. Each read from a client is one
    /// message; events are raised on thread-pool threads.
    /// </summary>
    public class PipeServer : IPipeServer
    {
        private const int BufferSize = 1024;

        private readonly string pipeName;
        private readonly int maxInstances;
        private readonly object sync = new object();
        private readonly List<NamedPipeServerStream> instances = new List<NamedPipeServerStream>();
        private readonly List<NamedPipeServerStream> connected = new List<NamedPipeServerStream>();
        private bool closed = true;

        public event EventHandler Connect;
        public event EventHandler Disconnect;
        public event EventHandler<MessageEventArgs> MessageReceived;
        public event EventHandler UnableToConnect;
        public event PipeErrorEventHandler PipeError;

        public PipeServer(string name, int maxInstances)
        {
            pipeName = name;
            this.maxInstances = maxInstances;
        }

        /// <summary>
        /// Starts listening for the first client.
        /// </summary>
        public void Open()
        {
            lock (sync)
            {
                closed = false;
            }

            Listen();
        }

        /// <summary>
        /// Writes the message to every connected client.
        /// </summary>
        public void SendMessage(string message)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(message);
            NamedPipeServerStream[] clients;
            lock (sync)
            {
                clients = connected.ToArray();
            }

            foreach (var client in clients)
            {
                try
                {
                    // One writer at a time per client, so two replies never interleave.
                    lock (client)
                    {
                        client.Write(bytes, 0, bytes.Length);
                        client.Flush();
                    }
                }
                catch (IOException e)
                {
                    PipeError?.Invoke(this, e);
                }
                catch (ObjectDisposedException)
                {
                    // The client went away while the message was being sent.
                }
            }
        }

        /// <summary>
        /// Disconnects and disposes every instance; nothing listens afterwards until Open.
        /// </summary>
        public void CleanUpInstances()
        {
            NamedPipeServerStream[] all;
            lock (sync)
            {
                closed = true;
                all = instances.ToArray();
                instances.Clear();
                connected.Clear();
            }

            foreach (var instance in all)
            {
                try
                {
                    if (instance.IsConnected)
                    {
                        instance.Disconnect();
                    }
                }
                catch (Exception)
                {
                    // Already broken or disposed; it is disposed below either way.
                }

                instance.Dispose();
            }
        }

        /// <summary>
        /// Creates a listening instance unless the server is closed or all instances are in use.
        /// </summary>
        private void Listen()
        {
            NamedPipeServerStream server;
            lock (sync)
            {
                if (closed || instances.Count >= maxInstances)
                {
                    return;
                }

                try
                {
                    server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, maxInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                }
                catch (Exception)
                {
                    server = null;
                }

                if (server != null)
                {
                    instances.Add(server);
                }
            }

            if (server == null)
            {
                UnableToConnect?.Invoke(this, EventArgs.Empty);
                return;
            }

            Task.Run(() => Serve(server));
        }

        /// <summary>
        /// Waits for a client on the instance, then reads its messages until it closes.
        /// </summary>
        private async Task Serve(NamedPipeServerStream server)
        {
            try
            {
                await server.WaitForConnectionAsync().ConfigureAwait(false);
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is OperationCanceledException)
            {
                Remove(server);
                if (e is IOException error && !IsClosed())
                {
                    PipeError?.Invoke(this, error);
                    Listen();
                }

                return;
            }

            lock (sync)
            {
                connected.Add(server);
            }

            Connect?.Invoke(this, EventArgs.Empty);
            Listen();

            var buffer = new byte[BufferSize];
            var chars = new char[Encoding.UTF8.GetMaxCharCount(BufferSize)];
            // Keeps a character split across two reads whole.
            Decoder decoder = Encoding.UTF8.GetDecoder();
            try
            {
                int read;
                while ((read = await server.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                {
                    int count = decoder.GetChars(buffer, 0, read, chars, 0);
                    if (count > 0)
                    {
                        OnMessage(new string(chars, 0, count));
                    }
                }
            }
            catch (IOException e)
            {
                if (!IsClosed())
                {
                    PipeError?.Invoke(this, e);
                }
            }
            catch (Exception e) when (e is ObjectDisposedException || e is OperationCanceledException)
            {
                // Closed by CleanUpInstances.
            }

            Remove(server);
            if (!IsClosed())
            {
                Disconnect?.Invoke(this, EventArgs.Empty);
                Listen();
            }
        }

        /// <summary>
        /// A failing handler is reported as a pipe error and does not drop the client.
        /// </summary>
        private void OnMessage(string message)
        {
            try
            {
                MessageReceived?.Invoke(this, new MessageEventArgs(message));
            }
            catch (Exception e)
            {
                PipeError?.Invoke(this, new IOException("Message handler failed: " + e.GetBaseException().Message, e));
            }
        }

        private void Remove(NamedPipeServerStream server)
        {
            lock (sync)
            {
                instances.Remove(server);
                connected.Remove(server);
            }

            server.Dispose();
        }

        private bool IsClosed()
        {
            lock (sync)
            {
                return closed;
            }
        }
    }
}
