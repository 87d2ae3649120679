/*
 * Listens on a TCP port through a ConnectionServer set for two-way traffic with little-endian
 * length encoding. It passes JSON requests and responses between clients and the rest of the
 * program. The server's state events drive the flow. On Started it stores the new communicator and
 * subscribes to its messages, and on Stopped it unsubscribes and clears it. Each incoming message
 * is read as text, parsed into a DtoRequest and raised as RequestReceived. SendMessage writes a
 * DtoResponse as UTF-8 JSON to the held communicator. Receive and send errors are logged and
 * swallowed, while Start logs and rethrows.
 */
using Calvavio.ExternalTcpInterface.Dtos;
using Calvavio.Logging;
using Calvavio.TcpMultiConnectInterface;
using System;
using System.IO;
using System.Text;

namespace Calvavio.ExternalTcpInterface
{
    public class ConnectionListener
    {
        private readonly ConnectionServer _connectionServer;

        /// <summary>
        /// Null until a communicator reaches Started and again after it stops or is released; while
        /// null, SendMessage sends nothing.
        /// </summary>
        private Communicator? _communicator = null;

        ///<summary>
        /// Creates a communication channel for a server.
        /// </summary>  
        /// <param name="port">the port number to listen on for client connections</param>
        public ConnectionListener(int port)
        {
            _connectionServer = new ConnectionServer(port, CommunicationDirectionType.Both, EnLengthEncoding.LittleEndian);
            // Subscribed in the constructor so that state changes raised once Start runs are
            // already handled.
            _connectionServer.CommunicatorStateChanged += ConnectionServer_CommunicatorStateChanged;
        }

        public event EventHandler<RequestReceivedEventArgs>? RequestReceived;
        public event EventHandler<TcpConnectionStateChangedEventArgs>? ConnectionStateChanged;

        public void Start()
        {
            try
            {
                _connectionServer.Start();
            }
            catch (Exception ex)
            {
                TraceLog.Error(ex);
                // Rethrown after logging so the caller still learns that the server failed to
                // start.
                throw;
            }
        }

        public void Stop()
        {
            // Detaches the message handler and drops the communicator before the server itself is
            // stopped.
            ReleaseCommunicator();

            _connectionServer?.Stop();
        }

        public void ReleaseCommunicator()
        {
            if (_communicator != null)
            {
                _communicator.MessageReceived -= Communicator_MessageReceived;
                _communicator = null;
            }
        }

        // state changed
        private void ConnectionServer_CommunicatorStateChanged(object? sender, CommunicatorEventArgs e)
        {
            // Kept as the reported state when the server reports a state other than the three
            // handled below, so listeners still get an event.
            TcpConnectionState connectionState = TcpConnectionState.Unconfigured;

            switch (e.CommunicatorState)
            {
                case CommunicatorEventArgs.State.Connecting:

                    connectionState = TcpConnectionState.Connecting;
                    break;

                case CommunicatorEventArgs.State.Started:

                    _communicator = e.Communicator;

                    _communicator.MessageReceived += Communicator_MessageReceived;

                    connectionState = TcpConnectionState.Connected;
                    break;

                case CommunicatorEventArgs.State.Stopped:

                    connectionState = TcpConnectionState.Disconnected;

                    // After this, SendMessage skips sending until a later Started provides a new
                    // communicator.
                    ReleaseCommunicator();

                    break;
            }

            ConnectionStateChanged?.Invoke(this, new TcpConnectionStateChangedEventArgs()
            {
                ConnectionState = connectionState,
            });
        }

        // receive
        private void Communicator_MessageReceived(object? sender, MessageReceivedEventArgs e)
        {
            try
            {
                // parse json
                string messageString = new StreamReader(e.MessageReceived).ReadToEnd();
                // If reading or parsing throws, the catch below logs it and no RequestReceived
                // event is raised for that message.
                DtoRequest? dtoRequest = DtoRequest.FromJson(messageString);

                RequestReceived?.Invoke(this, new RequestReceivedEventArgs
                {
                    Request = dtoRequest
                });
            }
            catch (Exception ex)
            {
                TraceLog.Error(ex);
            }
        }

        public void SendMessage(DtoResponse dtoResponse)
        {
            try
            {
                // Sends only while a communicator is held and reports itself connected; otherwise
                // the response is dropped without an error.
                if (_communicator != null && _communicator.Connected)
                {
                    string msgString = dtoResponse.ToJson();

                    // Encoded as UTF-8 bytes, which matches the default decoding used by the
                    // StreamReader on the receive side.
                    Stream msg = new MemoryStream(Encoding.UTF8.GetBytes(msgString));

                    _communicator.SendMessage(msg);
                }
            }
            catch (Exception ex)
            {
                TraceLog.Error(ex);
            }
        }

    }


    /// <summary>
    /// Carries the parsed request to RequestReceived subscribers.
    /// </summary>
    public class RequestReceivedEventArgs : EventArgs
    {
        public DtoRequest Request { get; set; }
    }

    /// <summary>
    /// Carries the mapped TcpConnectionState to ConnectionStateChanged subscribers.
    /// </summary>
    public class TcpConnectionStateChangedEventArgs
    {
        public TcpConnectionState ConnectionState { get; set; }
    }
}
