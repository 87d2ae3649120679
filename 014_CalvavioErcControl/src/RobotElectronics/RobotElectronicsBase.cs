/*
 * Base for drivers that talk to a board through a TCP connection client, tracking connection state
 * and input values and reporting changes to the driver state handler. Start stores the handler and
 * channels and starts the client. The client's state events then attach the communicator, mark the
 * driver connected and call the subclass's board status request. Each reply reaches the subclass's
 * HandleReceivedMessage together with the sent message. The subclass feeds decoded values back
 * through SetInputValue and SetOutputValue, and inputs at configured channel addresses are
 * reported on first sighting and on change.
 */
using System.Linq;
using System.Text;
using Calvavio.ErcBasics.Types;
using Calvavio.TcpMultiConnectInterface;

namespace Calvavio.ErcControl.RobotElectronics;

public abstract class RobotElectronicsBase : DriverBase
{
    private IDriverStateHandler _driverStateHandler;
    private readonly ConnectionClient _connectionClient;
    private readonly bool _useNewline;
    private DeviceConnectionState _connectionState;
    /// <summary>
    /// Holds the last known value per input address, so that only first values and changes are
    /// reported.
    /// </summary>
    private readonly Dictionary<int, int> _inputs = [];
    private readonly Dictionary<int, int> _outputs = [];
    private Communicator _communicator;
    private DeviceChannel[] _channels = [];

    public RobotElectronicsBase(string ipAddress, int port, CommunicationDirectionType directions, EnLengthEncoding lengthEncoding, bool useNewline = false)
    {
        _connectionClient = new ConnectionClient(ipAddress, port, directions, lengthEncoding, true);
        _connectionClient.CommunicatorStateChanged += ConnectionClient_CommunicatorStateChanged;
        _useNewline = useNewline;
    }

    private DeviceConnectionState ConnectionState
    {
        get => _connectionState;
        // The setter notifies the handler only when the state actually changes.
        set
        {
            if (_connectionState != value)
            {
                _connectionState = value;
                _driverStateHandler?.ConnectionStateChanged();
            }
        }
    }

    public override DeviceConnectionState GetConnectionState() => ConnectionState;

    private void ConnectionClient_CommunicatorStateChanged(object sender, CommunicatorEventArgs e)
    {
        switch (e.CommunicatorState)
        {
            case CommunicatorEventArgs.State.Connecting:
            {
                ConnectionState = DeviceConnectionState.Connecting;
            }
                break;
            case CommunicatorEventArgs.State.Started:
            {
                // The communicator exists only while the connection is started, so it is captured
                // here and released on Stopped.
                _communicator = e.Communicator;
                _communicator.MessageReceived += Communicator_MessageReceived;
                _communicator.ReadToNewline = _useNewline;
                ConnectionState = DeviceConnectionState.Connected;
                // Each new connection asks the board for its current status.
                RequestBoardStatus();
            }
                break;
            case CommunicatorEventArgs.State.Stopped:
            {
                ConnectionState = DeviceConnectionState.Disconnected;
                // Unsubscribing before dropping the reference stops replies from an old
                // communicator from reaching the handler.
                if (_communicator != null)
                {
                    _communicator.MessageReceived -= Communicator_MessageReceived;
                    _communicator = null;
                }
            }
                break;
        }
    }

    private void Communicator_MessageReceived(object sender, MessageReceivedEventArgs e)
    {
        HandleReceivedMessage(e.MessageReceived, e.MessageSent);
    }

    public override void Start(IDriverStateHandler driverStateHandler, DeviceChannel[] channels)
    {
        _driverStateHandler = driverStateHandler;
        _channels = channels;

        if (!_connectionClient.IsStarted)
        {
            // Calling Start again while the client is running only replaces the handler and
            // channels.
            ConnectionState = DeviceConnectionState.Connecting;
            _connectionClient.Start();
        }
    }

    public override void Stop()
    {
        // Clearing the handler first means state changes raised while stopping are not reported.
        _driverStateHandler = null;

        if (_connectionClient.IsStarted)
        {
            _connectionClient.Stop();
        }

        _channels = [];
    }

    public void SendMessage(Stream message)
    {
        // Messages are dropped silently when there is no connected communicator.
        if (_communicator != null && _communicator.Connected)
        {
            _communicator?.SendMessage(message);
        }
    }

    public void SendMessage(string message)
    {
        // A null message is sent as empty, or as just CRLF in newline mode.
        if (_useNewline)
        {
            message += "\r\n";
        }

        var messageBytes = new MemoryStream(Encoding.UTF8.GetBytes(message ?? string.Empty));
        SendMessage(messageBytes);
    }

    protected void SetInputValue(int address, int newValue)
    {
        // The first value seen for an address is always stored and reported; later values are
        // reported only when they differ. For example, the sequence 0, 0, 1 reports 0 and then 1.
        if (!_inputs.TryGetValue(address, out var previousValue))
        {
            _inputs.Add(address, newValue);

            // Inputs of the board that no channel is configured for are only kept here.
            var channel = _channels.FirstOrDefault(ch => ch.Address == address);
            if (channel != null) _driverStateHandler?.InputChanged(channel, newValue);
        }
        else if (previousValue != newValue)
        {
            _inputs[address] = newValue;

            // Inputs of the board that no channel is configured for are only kept here.
            var channel = _channels.FirstOrDefault(ch => ch.Address == address);
            if (channel != null) _driverStateHandler?.InputChanged(channel, newValue);
        }
    }

    protected void SetOutputValue(int address, int value)
    {
        _outputs[address] = value;
    }

    public override void RequestStatus()
    {
        // Clearing the cache makes the next reply count as a first sighting, so every configured
        // input is reported again even if it is unchanged.
        _inputs.Clear();
        RequestBoardStatus();
    }

    /// <summary>
    /// Receives each reply together with the message that was sent, so the subclass can decode it
    /// by the sent command.
    /// </summary>
    public abstract void HandleReceivedMessage(Stream receivedMessage, Stream sentMessage);

    public abstract void RequestBoardStatus();
}
