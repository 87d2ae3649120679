/*
 * Keeps one MQTT client connected to a configured broker, reconnects after failures, publishes
 * JSON values and forwards received command messages to the action dispatcher. Start records host
 * and port, arms a one-second timer and moves a small state machine to Connecting. TransitionTo
 * runs each state's side effect, and ConnectInternalAsync connects and subscribes. A failed
 * attempt or a lost connection moves to Disconnected, from which the timer starts a new attempt
 * after a delay. State changes happen under _sync, and Stop moves to Idle, disposes the timer and
 * tears the client down.
 */
using MQTTnet;
using MQTTnet.Protocol;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcControl;
using Calvavio.ErcControl.Dispatcher;
using Serilog;
using System;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Calvavio.ErcCoreServer.NodeRed
{
    /// <summary>
    /// MQTT service for Node-RED/plugin mode.
    /// Maintains a persistent connection and exposes a async Publish() method.
    /// Incoming MQTT messages are translated to internal action dispatch.
    /// </summary>
    public sealed class MqttService : IDisposable
    {
        #region --- Types ---
        /// <summary>
        /// Idle holds before Start and after Stop, Connecting while an attempt runs, Connected once
        /// subscribed, and Disconnected while the retry delay runs out.
        /// </summary>
        private enum MqttConnectionState
        {
            Idle,
            Connecting,
            Connected,
            Disconnected
        }
        #endregion

        #region --- Fields and Locks ---
        private readonly MqttClientFactory _mqttFactory;
        private IMqttClient _client;
        private MqttClientOptions _options;
        private Timer _timer;
        /// <summary>
        /// Gates TimerTick, so a tick already queued when Stop runs does nothing.
        /// </summary>
        private bool _isNodeRedMode;
        /// <summary>
        /// Starts as Idle, the enum's default value, and is read and changed under _sync.
        /// </summary>
        private MqttConnectionState _state;
        private DeviceConnectionState _connectionState;
        private readonly TimeSpan _tickInterval = TimeSpan.FromSeconds(1);
        private readonly Lock _sync = new();
        /// <summary>
        /// Earliest UTC time at which the timer may start a reconnect; it is set on each entry to
        /// Disconnected.
        /// </summary>
        private DateTime _nextAttempt = DateTime.MinValue;
        private readonly TimeSpan _retryDelay = TimeSpan.FromSeconds(5);
        private string _host = string.Empty;
        private int _port;
        private bool _started;
        #endregion

        #region --- Constructor ---
        /// <summary>
        /// Constructor
        /// </summary>
        public MqttService()
        {
            _mqttFactory = new();
        }
        #endregion

        #region --- Public methods ---
        /// <summary>
        /// Start the MQTT service in Node-RED mode
        /// </summary>
        /// <param name="rc">The ERC configuration resource</param>
        public void Start(ResourceConfiguration rc)
        {
            // Repeated Start calls are ignored until Stop clears the flag.
            if (_started) return;

            lock (_sync)
            {
                _started = true;
                _host = rc.Mqtt.MqttHostName;
                _port = rc.Mqtt.MqttPort;
                _isNodeRedMode = true;

                Log.Information("Starting MQTT service (state machine) for Node-RED at {Host}:{Port}", _host, _port);

                // Start the MQTT service timer if not already running
                _timer ??= new(TimerTick, null, _tickInterval, _tickInterval);

                // MQTT: Initial state
                TransitionTo(MqttConnectionState.Connecting);
            }
        }

        /// <summary>
        /// Stop the MQTT service
        /// </summary>
        public void Stop()
        {
            if (!_started) return;

            lock (_sync)
            {
                _started = false;
                _isNodeRedMode = false;

                // MQTT: Switch off MQTT
                TransitionTo(MqttConnectionState.Idle);

                // Stop the MQTT service timer        
                _timer?.Change(Timeout.Infinite, Timeout.Infinite);

                // Disposed and nulled so that a later Start creates a fresh timer through its
                // null-coalescing assignment.
                _timer?.Dispose();
                _timer = null;

                // With the client usually already released by the Idle transition, this call then
                // only resets the fields.
                CleanupClient();

                // Reset the connection state of an external MQTT device
                SetConnectionState(DeviceConnectionState.Disconnected);

                Log.Information("MQTT service stopped.");
            }
        }

        /// <summary>
        /// Publish a value to MQTT topic
        /// </summary>
        /// <param name="topic">The MQTT topic</param>
        /// <param name="payload">The value to be published in any data format</param>
        /// <param name="retainFlag">MQTT retain flag</param>
        public void Publish(string topic, object payload, bool retainFlag = false)
        {
            // Fire-and-forget: the caller never waits, and messages are dropped silently while no
            // client is connected. QoS 0 gives no delivery guarantee. The payload is serialized as
            // JSON, so new { value = 5 } goes out as {"value":5}.
            _ = Task.Run(async () =>
            {
                try
                {
                    // Check if the service is running
                    if (_client == null || !_client.IsConnected)
                        return;

                    // Convert payload to JSON
                    string json = JsonSerializer.Serialize(payload);

                    // Let's create the message with the JSON payload       
                    var message = new MqttApplicationMessageBuilder()
                        .WithTopic(topic)
                        .WithPayload(json)
                        .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtMostOnce)
                        .WithRetainFlag(retainFlag)
                        .Build();

                    // Publish message
                    await _client.PublishAsync(message);
                }
                catch (Exception ex)
                {
                    // Failures are only logged and never retried.
                    Log.Error("MQTT publish failed for topic {Topic}. Exception: {Exception}", topic, ex.Message);
                }
            });
        }

        /// <summary>
        /// Dispose the service and release resources
        /// </summary>
        public void Dispose()
        {
            Stop();
        }
        #endregion

        #region --- Private methods ---
        private void TimerTick(object _)
        {
            lock (_sync)
            {
                // If the connection for resending was canceled
                if (!_isNodeRedMode)
                    return;

                // Only Disconnected needs the timer, because the other states move on through
                // connect results and the client's disconnect event. Example: a drop at 10.2 s
                // sets _nextAttempt to 15.2 s, so the first tick at or after that time starts the
                // next attempt, 5 to 6 seconds after the drop.
                switch (_state)
                {
                    case MqttConnectionState.Idle:
                    case MqttConnectionState.Connecting:
                    case MqttConnectionState.Connected:
                        // Nothing to do
                        break;

                    case MqttConnectionState.Disconnected:
                        // Cool-down complete → new attempt
                        if (DateTime.UtcNow >= _nextAttempt)
                            TransitionTo(MqttConnectionState.Connecting);
                        break;
                }
            }
        }

        private void TransitionTo(MqttConnectionState newState)
        {
            // Same-state requests are ignored, so side effects such as starting a connect run once
            // per entry.
            if (_state == newState)
                return;

            Log.Information("MQTT state transition: {Old} → {New}", _state, newState);
            _state = newState;

            switch (newState)
            {
                case MqttConnectionState.Idle:
                    CleanupClient();
                    break;

                case MqttConnectionState.Connecting:
                    // Not awaited: it runs up to its first await on the calling thread, inside the
                    // caller's lock, and then continues on its own.
                    _ = ConnectInternalAsync();
                    break;

                case MqttConnectionState.Connected:
                    // Set connection state of an external MQTT device
                    SetConnectionState(DeviceConnectionState.Connected);
                    break;

                case MqttConnectionState.Disconnected:
                    CleanupClient();
                    // Reset connection state of an external MQTT device
                    SetConnectionState(DeviceConnectionState.Disconnected);
                    // Arms the retry delay that TimerTick checks.
                    _nextAttempt = DateTime.UtcNow + _retryDelay;
                    break;
            }
        }
        private async Task ConnectInternalAsync()
        {
            IMqttClient client = null;
            try
            {
                SetConnectionState(DeviceConnectionState.Connecting);

                // Releases any previous client before a new one is created.
                CleanupClient();

                _client = _mqttFactory.CreateMqttClient();
                // This local copy identifies the attempt, so later checks can tell whether Stop or
                // a newer attempt has replaced or cleared _client in the meantime.
                client = _client;

                _client.ApplicationMessageReceivedAsync += HandleMessageReceivedAsync;
                _client.DisconnectedAsync += HandleDisconnectedAsync;

                // Uses a fixed client id, MQTT 5 and any address family for the host.
                _options = new MqttClientOptionsBuilder()
                    .WithClientId("ErcCoreService")
                    .WithProtocolVersion(MQTTnet.Formatter.MqttProtocolVersion.V500)
                    .WithTcpServer(_host, _port, AddressFamily.Unspecified)
                    .Build();

                var result = await _client.ConnectAsync(_options);
                Log.Information("MQTT connected to {Host}:{Port} ({Result})", _host, _port, result.ResultCode);

                // Option for subscribing
                var subscribeOptions = _mqttFactory.CreateSubscribeOptionsBuilder()
                    .WithTopicFilter(
                        f =>
                        {
                            // Commands arrive on every topic below erc/cmd/ with at-least-once
                            // delivery.
                            f.WithTopic("erc/cmd/#")
                                .WithAtLeastOnceQoS();
                        }
                    ).Build();

                await client.SubscribeAsync(subscribeOptions);

                lock (_sync)
                {
                    // A stale attempt, one that finished after Stop or after a newer attempt took
                    // over, must not move the state machine.
                    if (_state != MqttConnectionState.Connecting || _client != client)
                        return;

                    // Publish 'connected' state
                    Publish("erc/state/system", new { connected = true }, retainFlag: false);

                    // Reached only after the subscription succeeds, so Connected means commands
                    // can be received.
                    TransitionTo(MqttConnectionState.Connected);
                }
            }
            catch (Exception ex)
            {
                Log.Warning("MQTT connection failed. Exception: {Exception}", ex.Message);
                lock (_sync)
                {
                    // Only the current attempt may schedule a retry; a failure caused by Stop
                    // disposing the client leaves Idle in place.
                    if (_state == MqttConnectionState.Connecting && _client == client)
                        TransitionTo(MqttConnectionState.Disconnected);
                }
            }
        }

        private Task HandleDisconnectedAsync(MqttClientDisconnectedEventArgs e)
        {
            Log.Warning("MQTT disconnected: {Reason}", e.ReasonString);
            lock (_sync)
            {
                // Drops are acted on only in Connected; a failure while connecting surfaces as an
                // exception in ConnectInternalAsync instead. CleanupClient unhooks this handler
                // before disconnecting, so deliberate disconnects never reach it.
                if (_state == MqttConnectionState.Connected)
                    TransitionTo(MqttConnectionState.Disconnected);
            }
            return Task.CompletedTask;
        }

        private Task HandleMessageReceivedAsync(MqttApplicationMessageReceivedEventArgs e)
        {
            try
            {
                // The topic and the payload text travel as attributes of an MqttMessage action on
                // the shared dispatcher queue; this handler only enqueues.
                var action = new DispatchableAction("MqttMessageHandler", ActionType.MqttMessage);
                action.AddAttribute("MqttTopic", e.ApplicationMessage.Topic);
                action.AddAttribute("MqttPayload", e.ApplicationMessage.ConvertPayloadToString());
                ActionDispatcher.Instance.EnqueueAction(action);
            }
            catch (Exception ex)
            {
                Log.Error("Error handling MQTT message. Exception: {Exception}", ex.Message);
            }
            // Errors are logged and the handler still completes, so the client sees no failure.
            return Task.CompletedTask;
        }

        private void CleanupClient()
        {
            try
            {
                if (_client != null)
                {
                    _client.DisconnectedAsync -= HandleDisconnectedAsync;
                    // A connected client first announces connected=false on the topic that carried
                    // connected=true, then disconnects. Each step waits at most one second and
                    // blocks the caller, which may hold _sync.
                    if (_client.IsConnected)
                    {
                        var message = new MqttApplicationMessageBuilder()
                            .WithTopic("erc/state/system")
                            .WithPayload(JsonSerializer.Serialize(new { connected = false }))
                            .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtMostOnce)
                            .WithRetainFlag(false)
                            .Build();
                        _client.PublishAsync(message).Wait(1000);
                        _client.DisconnectAsync().Wait(1000);
                    }
                    _client.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Errors reach only debug logging, and the finally block still clears the fields.
                Log.Debug(ex, "Error cleaning up MQTT client.");
            }
            finally
            {
                // Cleared even when disposing fails, so Publish sees no client and the next
                // ConnectInternalAsync starts fresh.
                _client = null;
                _options = null;
            }
        }

        /// <summary>
        /// Set the connection state
        /// </summary>
        /// <param name="newState">The new connection state</param>
        private void SetConnectionState(DeviceConnectionState newState)
        {
            // Only real changes are stored and logged.
            if (_connectionState == newState)
                return;

            _connectionState = newState;
            Log.Information("MQTT connection state changed to {State}", newState);
        }
        #endregion
    }
}
