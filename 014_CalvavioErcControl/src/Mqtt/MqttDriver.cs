/*
 * Bridges device channels to an MQTT broker. Start builds a lookup of channels keyed by type name
 * and ObjectId, and a one-second timer retries connecting with MQTT 5 until a connection holds.
 * After each failure or disconnect it waits five seconds before trying again. Once connected it
 * subscribes to erc/channel/state/# and routes each state message to its channel as an output or
 * input change. Commands are serialized to JSON and published fire-and-forget at QoS 1, and they
 * are dropped without a log while disconnected. Initialize must run before Start, because an empty
 * host makes every connect attempt fail.
 */
using System.Text.Json;
using MQTTnet;
using MQTTnet.Formatter;
using MQTTnet.Protocol;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcControl.Mqtt;

public sealed class MqttDriver : DriverBase
{
    private readonly MqttClientFactory _factory = new();
    /// <summary>
    /// Guards the check-and-set of _connecting, so overlapping timer ticks start at most one
    /// connect at a time.
    /// </summary>
    private readonly object _sync = new();
    private readonly TimeSpan _retryDelay = TimeSpan.FromSeconds(5);
    private MQTTnet.IMqttClient? _client;
    private IDriverStateHandler? _stateHandler;
    private DeviceChannel[] _channels = Array.Empty<DeviceChannel>();
    /// <summary>
    /// Keys have the form "&lt;type name&gt;/&lt;ObjectId&gt;" and are compared case-insensitively.
    /// The dictionary is rebuilt on each Start.
    /// </summary>
    private Dictionary<string, DeviceChannel> _stateChannels = new(StringComparer.OrdinalIgnoreCase);
    private Timer? _reconnectTimer;
    private string _host = string.Empty;
    private int _port;
    private int _numericId;
    /// <summary>
    /// Volatile because the timer and MQTT callback threads read these flags without taking the
    /// lock.
    /// </summary>
    private volatile bool _running;
    private volatile bool _connecting;
    /// <summary>
    /// The earliest UTC time for the next connect attempt. MinValue allows an immediate attempt.
    /// </summary>
    private DateTime _nextAttemptUtc;
    private DeviceConnectionState _connectionState;

    public override void Initialize(DriverSettings driverSettings)
    {
        base.Initialize(driverSettings);
        _host = driverSettings.IpAddress;
        // A configured port of 0 falls back to 1883, the standard MQTT port.
        _port = driverSettings.Port == 0 ? 1883 : driverSettings.Port;
        _numericId = driverSettings.NumericId;
    }

    public override void Start(IDriverStateHandler driverStateHandler, DeviceChannel[] channels)
    {
        _stateHandler = driverStateHandler;
        _channels = channels ?? Array.Empty<DeviceChannel>();
        // Channels without an ObjectId get no state mapping. On a duplicate key the first channel
        // keeps the mapping.
        _stateChannels = new Dictionary<string, DeviceChannel>(
            StringComparer.OrdinalIgnoreCase);
        foreach (var channel in _channels.Where(channel =>
                     !string.IsNullOrWhiteSpace(channel.ObjectId)))
        {
            var key = MqttChannelProtocol.GetTypeName(channel)
                      + "/" + channel.ObjectId;
            if (!_stateChannels.TryAdd(key, channel))
            {
                Serilog.Log.Warning(
                    "MQTT Device {Device} has duplicate state mapping {Mapping}; channel {Channel} is ignored",
                    Name, key, channel.Id);
            }
        }

        _running = true;
        _nextAttemptUtc = DateTime.MinValue;
        // The first tick fires immediately, then once per second, so the first connect attempt
        // starts without delay.
        _reconnectTimer = new Timer(ReconnectTick, null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
    }

    public override void Stop()
    {
        // Clearing _running first makes pending ticks, disconnect handling and publishes bail out
        // during shutdown.
        _running = false;
        _reconnectTimer?.Dispose();
        _reconnectTimer = null;
        CleanupClient();
        // Disconnected is reported while _stateHandler is still set, so the handler hears about it
        // before it is cleared.
        SetConnectionState(DeviceConnectionState.Disconnected);
        _channels = Array.Empty<DeviceChannel>();
        _stateChannels.Clear();
        _stateHandler = null;
    }

    public override DeviceConnectionState GetConnectionState() => _connectionState;

    /// <summary>
    /// Publishes an empty JSON object "{}" to the system request topic.
    /// </summary>
    public override void RequestStatus() =>
        Publish("erc/channel/cmd/system/system/requestState", new { });

    public override void SetOutput(DeviceChannel channel, int value) =>
        PublishCommand(channel, "setValue", new { value });

    /// <summary>
    /// Durations are sent as fractional milliseconds, e.g. 1.5 s becomes 1500.
    /// </summary>
    public override void Pulse(DeviceChannel channel, int value, TimeSpan duration) =>
        PublishCommand(channel, "pulse", new { value, durationMs = duration.TotalMilliseconds });

    public override void PulseTrain(DeviceChannel channel, TimeSpan durationHigh,
        TimeSpan durationLow) =>
        PublishCommand(channel, "pulseTrain", new
        {
            durationHighMs = durationHigh.TotalMilliseconds,
            durationLowMs = durationLow.TotalMilliseconds
        });

    public override void SetProportion(DeviceChannel channel, double value,
        TimeSpan transitionDuration)
    {
        // A 0..1 proportion becomes a percentage, e.g. 0.25 becomes 25, 1.7 clamps to 100 and -0.2
        // clamps to 0.
        var percentage = Math.Clamp(value, 0d, 1d) * 100d;
        // Only a positive transition uses transitionPercentage. A zero or negative duration sends
        // setPercentage.
        if (transitionDuration > TimeSpan.Zero)
        {
            PublishCommand(channel, "transitionPercentage", new
            {
                value = percentage,
                transitionDurationMs = transitionDuration.TotalMilliseconds
            });
            return;
        }

        PublishCommand(channel, "setPercentage", new { value = percentage });
    }

    public override void SendCommand(Calvavio.CommandInterface.Dtos.DtoCommand command)
    {
        // The channel is matched by ExternalObjectName against the command's ControlName, ignoring
        // case. With duplicates the first match wins.
        var channel = _channels.FirstOrDefault(item =>
            string.Equals(item.ExternalObjectName, command.ControlName,
                StringComparison.OrdinalIgnoreCase));
        if (channel is null)
        {
            Serilog.Log.Warning(
                "MQTT command channel not found. Device: {Device}, Control: {Control}", Name, command.ControlName);
            return;
        }

        var topic = MqttChannelProtocol.CreateSmartObjectCommandTopic(channel, command.CommandType);
        Publish(topic, MqttChannelProtocol.CreateSmartObjectPayload(command));
    }

    private void ReconnectTick(object? state)
    {
        // A cheap pre-check without the lock. ConnectAsync repeats the guard under _sync before
        // committing.
        if (!_running || _connecting || _client?.IsConnected == true || DateTime.UtcNow < _nextAttemptUtc)
        {
            return;
        }

        // The task is discarded because ConnectAsync catches its own failures and schedules the
        // retry itself.
        _ = ConnectAsync();
    }

    private async Task ConnectAsync()
    {
        lock (_sync)
        {
            if (!_running || _connecting || _client?.IsConnected == true)
            {
                return;
            }

            _connecting = true;
        }

        try
        {
            if (string.IsNullOrWhiteSpace(_host))
            {
                throw new InvalidOperationException("MQTT broker host is empty.");
            }

            SetConnectionState(DeviceConnectionState.Connecting);
            // Any previous client is torn down, with its handlers detached, before a fresh one is
            // created.
            CleanupClient();

            var client = _factory.CreateMqttClient();
            client.ApplicationMessageReceivedAsync += HandleMessageReceivedAsync;
            client.DisconnectedAsync += HandleDisconnectedAsync;
            // _client is set before connecting so a failure can clean it up. _connecting stops the
            // timer from racing this attempt.
            _client = client;

            var options = new MqttClientOptionsBuilder()
                .WithClientId($"ErcChannel-{_numericId}")
                .WithProtocolVersion(MqttProtocolVersion.V500)
                .WithTcpServer(_host, _port, System.Net.Sockets.AddressFamily.Unspecified)
                .Build();
            var result = await client.ConnectAsync(options);
            if (result.ResultCode != MqttClientConnectResultCode.Success)
            {
                throw new InvalidOperationException(
                    $"Broker rejected the connection ({result.ResultCode}).");
            }

            Serilog.Log.Information("MQTT Device {Device} connected to {Host}:{Port} ({Result})", Name, _host, _port,
                result.ResultCode);

            var subscribeOptions = _factory.CreateSubscribeOptionsBuilder()
                .WithTopicFilter(filter =>
                    filter.WithTopic("erc/channel/state/#")
                        .WithAtLeastOnceQoS())
                .Build();
            await client.SubscribeAsync(subscribeOptions);
            // Connected is reported only after the subscribe succeeds. A subscribe failure falls
            // into the catch and tears the client down.
            SetConnectionState(DeviceConnectionState.Connected);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning("MQTT Device {Device} connection to {Host}:{Port} failed: {Message}", Name, _host, _port,
                ex.Message);
            CleanupClient();
            SetConnectionState(DeviceConnectionState.Disconnected);
            // Because the timer checks once per second, the retry starts roughly 5 to 6 seconds
            // after the failure.
            _nextAttemptUtc = DateTime.UtcNow + _retryDelay;
        }
        finally
        {
            lock (_sync)
            {
                _connecting = false;
            }
        }
    }

    private Task HandleDisconnectedAsync(MqttClientDisconnectedEventArgs args)
    {
        // Disconnects after Stop are ignored, so no state change or retry is scheduled.
        if (_running)
        {
            Serilog.Log.Warning("MQTT Device {Device} disconnected: {Reason}", Name, args.ReasonString);
            SetConnectionState(DeviceConnectionState.Disconnected);
            _nextAttemptUtc = DateTime.UtcNow + _retryDelay;
        }

        return Task.CompletedTask;
    }

    private Task HandleMessageReceivedAsync(MqttApplicationMessageReceivedEventArgs args)
    {
        var topic = args.ApplicationMessage.Topic;
        var payload = args.ApplicationMessage.ConvertPayloadToString();
        // The lookup key is rebuilt in the same "<type name>/<name>" shape used in Start.
        // Unmatched topics are logged only at Debug level.
        if (!MqttChannelProtocol.TryParseStateTopic(topic, out var typeName, out var externalObjectName) ||
            !_stateChannels.TryGetValue($"{typeName}/{externalObjectName}", out var channel))
        {
            Serilog.Log.Debug("MQTT Device {Device} ignored unknown state topic {Topic}", Name, topic);
            return Task.CompletedTask;
        }

        if (!MqttChannelProtocol.TryParseStatePayload(payload, out var valueElement) ||
            !MqttChannelProtocol.TryConvertStateValue(channel, valueElement, out var rawValue))
        {
            Serilog.Log.Warning("MQTT Device {Device} received invalid state payload on {Topic}", Name, topic);
            return Task.CompletedTask;
        }

        // Output and Actuator channels report through OutputChanged. Every other resource type
        // reports through InputChanged.
        if (channel.ResourceType is ResourceType.Output or ResourceType.Actuator)
        {
            _stateHandler?.OutputChanged(channel, rawValue);
        }
        else
        {
            _stateHandler?.InputChanged(channel, rawValue);
        }

        return Task.CompletedTask;
    }

    private void PublishCommand(DeviceChannel channel, string function, object payload)
    {
        // A null channel or one without an ObjectId has no command topic, so it is logged and
        // skipped.
        if (string.IsNullOrWhiteSpace(channel?.ObjectId))
        {
            Serilog.Log.Warning("MQTT Device {Device} cannot publish for unassigned channel {Channel}", Name,
                channel?.Id);
            return;
        }

        Publish(MqttChannelProtocol.CreateCommandTopic(channel, function), payload);
    }

    /// <summary>
    /// Fire-and-forget is safe here because PublishAsync catches every exception, so the discarded
    /// task never faults unobserved.
    /// </summary>
    private void Publish(string topic, object payload) => _ = PublishAsync(topic, payload);

    private async Task PublishAsync(string topic, object payload)
    {
        try
        {
            // A local copy keeps this publish on one client even if CleanupClient nulls _client at
            // the same moment.
            var client = _client;
            if (!_running || client is not { IsConnected: true })
            {
                return;
            }

            // The message is not retained. For example, SetOutput with 1 sends the payload
            // {"value":1}.
            var message = new MqttApplicationMessageBuilder()
                .WithTopic(topic)
                .WithPayload(JsonSerializer.Serialize(payload))
                .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce)
                .WithRetainFlag(false)
                .Build();
            await client.PublishAsync(message);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning("MQTT Device {Device} publish to {Topic} failed: {Message}", Name, topic, ex.Message);
        }
    }

    private void CleanupClient()
    {
        // _client is swapped to null first, so other callers see no client while this one is being
        // disposed.
        var client = _client;
        _client = null;
        if (client is null)
        {
            return;
        }

        try
        {
            client.ApplicationMessageReceivedAsync -= HandleMessageReceivedAsync;
            client.DisconnectedAsync -= HandleDisconnectedAsync;
            if (client.IsConnected)
            {
                // Waits at most one second for a graceful disconnect, which blocks the calling
                // thread.
                client.DisconnectAsync().Wait(TimeSpan.FromSeconds(1));
            }

            client.Dispose();
        }
        catch (Exception ex)
        {
            // Cleanup errors are logged only at Debug level and never propagate.
            Serilog.Log.Debug(ex, "Error cleaning up MQTT Device {Device} client", Name);
        }
    }

    private void SetConnectionState(DeviceConnectionState state)
    {
        // Only real changes notify the handler, so repeated Disconnected calls raise one event.
        if (_connectionState == state)
        {
            return;
        }

        _connectionState = state;
        _stateHandler?.ConnectionStateChanged();
    }
}
