/*
 * TCP transport for the external service driver. Initialize creates a ConnectionClient for the
 * configured address and port. The client's state events switch heartbeat readiness and the
 * connection state. On each started connection, the driver subscribes to incoming messages, sends
 * the configuration and requests the current status. Outgoing requests are serialized to JSON and
 * sent as UTF-8 bytes. Incoming messages are read as JSON text, parsed into DtoResponse and passed
 * to HandleResponse. Start, Stop and Dispose all use the client, so Initialize must run first.
 */
using Calvavio.CommandInterface.Dtos;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcControl.Services;
using Calvavio.Logging;
using Calvavio.TcpMultiConnectInterface;
using System.Text;

namespace Calvavio.ErcControl.ExternalServices
{
    public class ExternalServiceTcp : ExternalServiceDriver
    {
        private ConnectionClient _connectionClient;
        private Communicator _communicator;

        public ExternalServiceTcp(GameInfoService gameInfoService, IServerAddressesService serverAddressesService) : base(gameInfoService, serverAddressesService)
        {
        }

        public override void Initialize(DriverSettings driverSettings)
        {
            base.Initialize(driverSettings);

            // The client sends and receives, frames messages with little-endian length encoding,
            // and is created with retryToConnect set.
            _connectionClient = new ConnectionClient(driverSettings.IpAddress, driverSettings.Port, CommunicationDirectionType.Both, EnLengthEncoding.LittleEndian, retryToConnect: true);
            _connectionClient.CommunicatorStateChanged += ConnectionClient_CommunicatorStateChanged;
        }

        private void ConnectionClient_CommunicatorStateChanged(object sender, CommunicatorEventArgs e)
        {
            switch (e.CommunicatorState)
            {
                case CommunicatorEventArgs.State.Connecting:
                    // While connecting, heartbeats pause and the device reports Connecting.
                    _connectedReadyForHeartBeat = false;
                    ConnectionState = DeviceConnectionState.Connecting;
                    break;
                case CommunicatorEventArgs.State.Started:
                    // The state is not set to Connected here. The first heartbeat challenge goes
                    // out on the next tick, and its reply sets Connected because this flag is now
                    // true.
                    _connectedReadyForHeartBeat = true;
                    _communicator = e.Communicator;
                    _communicator.MessageReceived += Communicator_MessageReceived;
                    // Configuration is sent before the status request on every new connection.
                    ConfigureService();
                    RequestServiceStatus();
                    break;
                case CommunicatorEventArgs.State.Stopped:
                    // The handler is removed from the old communicator, so a later connection does
                    // not deliver messages twice.
                    _connectedReadyForHeartBeat = false;
                    ConnectionState = DeviceConnectionState.Disconnected;
                    if (_communicator != null)
                    {
                        _communicator.MessageReceived -= Communicator_MessageReceived;
                        _communicator = null;
                    }
                    break;
                default:
                    break;
            }
        }

        private void Communicator_MessageReceived(object sender, MessageReceivedEventArgs e)
        {
            HandleReceivedMessage(e.MessageReceived, e.MessageSent);
        }

        /// <summary>
        /// Start TCP Device
        /// </summary>
        public override void Start(IDriverStateHandler driverStateHandler, DeviceChannel[] channels)
        {
            // The client is started only once, and base.Start then creates the heartbeat timer.
            if (_connectionClient.IsStarted == false)
            {
                _connectionClient.Start();
            }

            base.Start(driverStateHandler, channels);
        }

        /// <summary>
        /// Stop TCP Device
        /// </summary>
        public override void Stop()
        {
            // base.Stop runs first so its Reset request goes out while the connection is still up;
            // the client is stopped afterwards.
            base.Stop();
            if (_connectionClient.IsStarted)
            {
                _connectionClient.Stop();
            }
        }

        /// <summary>
        /// Send Request to External Service
        /// </summary>
        public override void SendMessage(DtoRequest dtoRequest)
        {
            try
            {
                // Requests are dropped without a log entry while no communicator is connected, for
                // example heartbeats during a reconnect. The check is repeated right before the
                // send.
                if ((_communicator != null) && _communicator.Connected)
                {
                    var requestString = dtoRequest.ToJson();
                    var requestStream = new MemoryStream(Encoding.UTF8.GetBytes(requestString));
                    if ((_communicator != null) && _communicator.Connected)
                    {
                        _communicator?.SendMessage(requestStream);
                    }
                }
            }
            catch (Exception ex)
            {
                // Send errors are logged and not rethrown, so callers such as PollTick keep
                // running.
                TraceLog.Error(ex);
            }
        }

        /// <summary>
        /// Handle message comes in from External Service.
        /// </summary>
        public void HandleReceivedMessage(Stream receivedMessage, Stream sentMessage)
        {
            try
            {
                // The whole message is read as text with StreamReader's default UTF-8 decoding,
                // matching the encoding SendMessage uses.
                var responseJson = new StreamReader(receivedMessage).ReadToEnd();
                var dtoResponse = DtoResponse.FromJson(responseJson);
                HandleResponse(dtoResponse);
            }
            catch (Exception ex)
            {
                // Messages that cannot be read or parsed are logged and dropped.
                TraceLog.Error(ex);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Detaches this driver from the client and any current communicator so neither calls
            // back into it after disposal.
            if (disposing)
            {
                _connectionClient.CommunicatorStateChanged -= ConnectionClient_CommunicatorStateChanged;
                if (_communicator != null)
                {
                    _communicator.MessageReceived -= Communicator_MessageReceived;
                    _communicator = null;
                }
            }

            base.Dispose(disposing);
        }
    }
}
