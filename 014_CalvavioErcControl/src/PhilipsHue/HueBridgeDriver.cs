/*
 * Drives one lighting bridge through its local API: it tracks connection state, mirrors light and
 * group state, and sends light, group and scene commands. Start builds one LightStateTracker per
 * channel, keyed by that channel's device id. It then starts a background loop that first fetches
 * all lights and groups and then keeps the bridge's event stream open. Incoming events and fetched
 * state feed the trackers, whose change events are forwarded to the driver state handler. Commands
 * are sent synchronously by blocking on the async API. Initialize must run before Start,
 * ChangeIpAddress or any command, because it creates the API client.
 */
using System.Collections.Concurrent;
using System.Drawing;
using HueApi;
using HueApi.ColorConverters.Original.Extensions;
using HueApi.Models;
using HueApi.Models.Requests;
using HueApi.Models.Responses;
using Calvavio.ErcBasics.Types;
using Serilog;

namespace Calvavio.ErcControl.PhilipsHue
{
    public class HueBridgeDriver : DriverBase
    {
        /// <summary>
        /// The wait between event-stream reconnect attempts after the stream ends or fails.
        /// </summary>
        private static readonly TimeSpan EventStreamReconnectDelay = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Keyed by bridge resource id, which can be a light or a grouped light. Filled by Start
        /// from the channels and extended by SeedLightSnapshots for lights without a channel.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, LightStateTracker> _lightStateTrackers = new();

        private string _apiKey;
        private LocalHueApi _localHueApi;
        private string _ipAddress;
        /// <summary>
        /// Set while DoConnectionLogics runs, so that a call arriving during a probe returns at
        /// once instead of probing again.
        /// </summary>
        private bool _busy;
        private IDriverStateHandler _driverStateHandler;
        private DeviceConnectionState _connectionState;
        private CancellationTokenSource _eventStreamCancellationTokenSource;
        private Task _eventStreamTask;

        private DeviceChannel[] _channels = Array.Empty<DeviceChannel>();

        public string IpAddress => _ipAddress;
        internal LocalHueApi Api => _localHueApi;

        /// <summary>
        /// Returns null when no tracker exists for the id, for example before Start or before the
        /// first refresh.
        /// </summary>
        internal HueLightSnapshot? GetLightSnapshot(Guid id)
        {
            return _lightStateTrackers.TryGetValue(id, out var tracker)
                ? tracker.GetSnapshot()
                : null;
        }

        /// <summary>
        /// GetOrAdd keeps existing trackers and their channel wiring, and creates bare trackers for
        /// lights that no channel refers to, so snapshots exist for every light the bridge
        /// reported.
        /// </summary>
        internal void SeedLightSnapshots(IEnumerable<Light> lights)
        {
            foreach (var light in lights)
            {
                var tracker = _lightStateTrackers.GetOrAdd(light.Id, _ => new LightStateTracker());
                tracker.UpdateActualColor(light);
            }
        }

        public override void Initialize(DriverSettings driverSettings)
        {
            base.Initialize(driverSettings);
            _ipAddress = driverSettings.IpAddress;
            _apiKey = driverSettings.ApiKey;
            _localHueApi = new LocalHueApi(_ipAddress, _apiKey);
        }

        private DeviceConnectionState ConnectionState
        {
            get => _connectionState;
            // Notifies the handler only on a real change, so repeated probes with the same result
            // raise no events.
            set
            {
                if (_connectionState != value)
                {
                    _connectionState = value;
                    _driverStateHandler?.ConnectionStateChanged();
                }
            }
        }

        public override DeviceConnectionState GetConnectionState()
        {
            return ConnectionState;
        }

        /// <summary>
        /// Rebuilds the API client for the new address. If the listener was running, it stops it
        /// first and restarts it afterwards, so the stream is always attached to the current
        /// client. An unchanged address does nothing.
        /// </summary>
        public void ChangeIpAddress(string ipAddress)
        {
            if (_ipAddress == ipAddress)
            {
                return;
            }

            var wasListening = _eventStreamCancellationTokenSource != null;
            StopEventStreamListener();
            _ipAddress = ipAddress;
            _localHueApi = new LocalHueApi(_ipAddress, _apiKey);
            if (wasListening)
            {
                StartEventStreamListener();
            }
        }

        public override void RequestStatus()
        {
            RefreshAllLightStatesAsync();
        }

        public override void Start(IDriverStateHandler driverStateHandler, DeviceChannel[] channels)
        {
            _channels = channels;
            _driverStateHandler = driverStateHandler;
            InitializeLightStateTrackers();
            StartEventStreamListener();
        }

        public override void Stop()
        {
            StopEventStreamListener();
        }

        /// <summary>
        /// Advances the connection state one step per call. Without an API key the state stays
        /// Connecting. It moves to Connected if the bridge returns any bridge record. An empty
        /// result or any exception resets the state to Connecting, so a later call starts over.
        /// </summary>
        public void DoConnectionLogics()
        {
            if (_busy)
            {
                return;
            }

            _busy = true;
            try
            {
                if (string.IsNullOrEmpty(_apiKey))
                {
                    ConnectionState = DeviceConnectionState.Connecting;
                    return;
                }

                if (_connectionState == DeviceConnectionState.Connecting)
                {
                    ConnectionState = DeviceConnectionState.Connecting;
                }

                var bridge = _localHueApi.Bridge.GetAllAsync().GetAwaiter().GetResult();
                ConnectionState = bridge?.Data.Count > 0 ? DeviceConnectionState.Connected : DeviceConnectionState.Connecting;
            }
            catch (Exception e)
            {
                Log.Error("Error getting device info from Hue bridge. Exception: {Message}", e.Message);
                ConnectionState = DeviceConnectionState.Connecting;
            }
            finally
            {
                _busy = false;
            }
        }

        /// <summary>
        /// Detaches the old trackers' handlers before clearing, so that a second Start does not
        /// leave stale subscriptions that report changes twice. Channels with an empty device id
        /// get no tracker.
        /// </summary>
        private void InitializeLightStateTrackers()
        {
            foreach (var tracker in _lightStateTrackers.Values)
            {
                tracker.OnLightStateChanged -= HandleLightStateChanged;
            }

            _lightStateTrackers.Clear();

            foreach (var channel in _channels.Where(channel => channel.HueDeviceId != Guid.Empty))
            {
                var tracker = new LightStateTracker
                {
                    Channel = channel,
                    HueType = channel.HueDeviceType
                };
                tracker.OnLightStateChanged += HandleLightStateChanged;
                _lightStateTrackers[channel.HueDeviceId] = tracker;
            }
        }

        /// <summary>
        /// Does nothing without a client, without an API key, or when a listener already exists. A
        /// non-null token source therefore marks the listener as running.
        /// </summary>
        private void StartEventStreamListener()
        {
            if (_localHueApi == null || string.IsNullOrEmpty(_apiKey) || _eventStreamCancellationTokenSource != null)
            {
                return;
            }

            _eventStreamCancellationTokenSource = new CancellationTokenSource();
            _localHueApi.OnEventStreamMessage += HandleEventStreamMessage;
            _eventStreamTask = RunEventStreamAsync(_eventStreamCancellationTokenSource.Token);
        }

        /// <summary>
        /// Clears the fields before cancelling, so that StartEventStreamListener can run again
        /// straight away. The token source is disposed only after the running loop has finished, so
        /// the loop never observes a disposed source.
        /// </summary>
        private void StopEventStreamListener()
        {
            if (_localHueApi != null)
            {
                _localHueApi.OnEventStreamMessage -= HandleEventStreamMessage;
                _localHueApi.StopEventStream();
            }

            var cancellationTokenSource = _eventStreamCancellationTokenSource;
            var eventStreamTask = _eventStreamTask;
            _eventStreamCancellationTokenSource = null;
            _eventStreamTask = null;

            if (cancellationTokenSource == null)
            {
                return;
            }

            cancellationTokenSource.Cancel();

            if (eventStreamTask == null || eventStreamTask.IsCompleted)
            {
                cancellationTokenSource.Dispose();
                return;
            }

            _ = eventStreamTask.ContinueWith(
                _ => cancellationTokenSource.Dispose(),
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }

        /// <summary>
        /// Seeds all trackers once, then keeps reopening the stream. When the stream ends normally
        /// or fails with a non-cancellation error, the loop waits two seconds and retries.
        /// Cancellation during the stream or during the delay ends the loop.
        /// </summary>
        private async Task RunEventStreamAsync(CancellationToken cancellationToken)
        {
            await RefreshAllLightStatesAsync();

            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    Log.Information("Starting Hue EventStream. Bridge: {BridgeIp}", _ipAddress);
                    await _localHueApi.StartEventStream(cancellationToken: cancellationToken);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception e)
                {
                    Log.Warning("Hue EventStream disconnected. Bridge: {BridgeIp}, Error: {Message}", _ipAddress, e.Message);
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                try
                {
                    await Task.Delay(EventStreamReconnectDelay, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Only light and grouped_light events for ids that have a tracker are applied. Any
        /// exception is logged and swallowed, so a single malformed message does not escape into
        /// the stream's callback.
        /// </summary>
        private void HandleEventStreamMessage(string bridgeIp, List<EventStreamResponse> events)
        {
            try
            {
                foreach (var eventData in events.SelectMany(hueEvent => hueEvent.Data))
                {
                    if ((eventData.Type == "light" || eventData.Type == "grouped_light") &&
                        _lightStateTrackers.TryGetValue(eventData.Id, out var tracker))
                    {
                        tracker.ApplyEvent(eventData);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("Error processing Hue EventStream message. Bridge: {BridgeIp}, Error: {Message}", bridgeIp, e.Message);
            }
        }

        /// <summary>
        /// Channels of any resource type other than HueColorNative receive the actual colour.
        /// HueColorNative channels receive only the on/off value, and nothing at all while that
        /// value is unknown.
        /// </summary>
        private void HandleLightStateChanged(object sender, LightStateEventArgs e)
        {
            if (e.Channel.ResourceType != ResourceType.HueColorNative)
            {
                _driverStateHandler?.OutputChanged(e.Channel, e.ActualColor);
            }
            else if (e.ActualOn is { } state)
            {
                _driverStateHandler?.OutputChanged(e.Channel, state);
            }
        }

        /// <summary>
        /// Light and group fetches are handled separately, so an error response for lights still
        /// lets groups refresh. An exception, however, stops both, and it is logged as a warning.
        /// </summary>
        private async Task RefreshAllLightStatesAsync()
        {
            try
            {
                var lightRequest = await _localHueApi.Light.GetAllAsync();
                if (lightRequest.HasErrors)
                {
                    Log.Error("Error refreshing Hue light states. HueError: {@HueErrors}", lightRequest.Errors);
                }
                else
                {
                    SeedLightSnapshots(lightRequest.Data);
                }

                var groupRequest = await _localHueApi.GroupedLight.GetAllAsync();
                if (groupRequest.HasErrors)
                {
                    Log.Error("Error refreshing Hue grouped light states. HueError: {@HueErrors}", groupRequest.Errors);
                }
                else
                {
                    foreach (var groupedLight in groupRequest.Data)
                    {
                        UpdateTrackerState(groupedLight.Id, groupedLight);
                    }
                }
            }
            catch (Exception exception)
            {
                Log.Warning("Unable to refresh Hue light states. Bridge: {BridgeIp}, Error: {Message}", _ipAddress, exception.Message);
            }
        }

        /// <summary>
        /// Round-trips the resource through JSON into a Light, so that a grouped light's matching
        /// properties (colour, dimming, on) can be fed to the same tracker method. Ids without a
        /// tracker are ignored before any serialization takes place.
        /// </summary>
        private void UpdateTrackerState(Guid hueId, object resourceState)
        {
            if (!_lightStateTrackers.TryGetValue(hueId, out var tracker))
            {
                return;
            }

            var json = System.Text.Json.JsonSerializer.Serialize(resourceState);
            var light = System.Text.Json.JsonSerializer.Deserialize<Light>(json);

            tracker.UpdateActualColor(light);
        }

        public void SetLight(DeviceChannel channel, System.Drawing.Color? color,
            double? temperature, double? intensity, TimeSpan? fadeTime)
        {
            // The fade is clamped to at least 200 ms. No fade gives 200, a 50 ms fade gives 200,
            // and a 1.5 s fade gives 1500. Fades beyond int range are capped at int.MaxValue.
            SendLight(channel.HueDeviceId, channel.HueDeviceType,
                CreateLightUpdate(color, temperature, intensity),
                (int)Math.Clamp(fadeTime?.TotalMilliseconds ?? 0, 200, int.MaxValue));
        }

        public override void SetOutput(DeviceChannel channel, int value)
        {
            // Passes no duration, so the request carries no dynamics. Any non-zero value means on.
            SendLight(channel.HueDeviceId, channel.HueDeviceType,
                new UpdateLight { On = new On { IsOn = value != 0 } }, null);
        }

        internal static HueApi.Models.Color ToHueColor(System.Drawing.Color color)
        {
            var rgbColor = HueApiColorHelper.ToRgbColor(color);
            return rgbColor.ToColor();
        }

        /// <summary>
        /// Colour takes precedence, and the temperature is used only when no colour is given. The
        /// intensity is a fraction scaled to a percentage and also sets power. For example, 0.5
        /// gives brightness 50 and on, while 0 gives brightness 0 and off. Null fields are left out
        /// of the update.
        /// </summary>
        internal static UpdateLight CreateLightUpdate(System.Drawing.Color? color, double? temperature, double? intensity)
        {
            return new UpdateLight
            {
                Color = color != null ? ToHueColor(color.Value) : null,
                ColorTemperature = color == null && temperature != null
                    ? HueApiColorHelper.ToColorTemperature(temperature.Value)
                    : null,
                Dimming = intensity == null ? null : new Dimming { Brightness = intensity.Value * 100 },
                On = intensity == null ? null : new On { IsOn = intensity.Value != 0 }
            };
        }

        /// <summary>
        /// A hueType of "light" goes to the light endpoint, and every other value goes to the
        /// grouped-light endpoint, with the same fields copied across. The method blocks until the
        /// response arrives. It returns true only if no exception occurred and the bridge reported
        /// no errors. The log records the round-trip time in milliseconds.
        /// </summary>
        internal virtual bool SendLight(Guid hueId, string hueType, UpdateLight updateLight, int? duration)
        {
            try
            {
                // Overwrites any dynamics already on the update, so the duration argument alone
                // decides whether a transition is sent.
                updateLight.Dynamics = duration is null ? null : new Dynamics
                {
                    Duration = duration.Value
                };

                var before = DateTime.UtcNow;
                HuePutResponse request;
                if (hueType == "light")
                {
                    request = Api.Light.UpdateAsync(hueId, updateLight).GetAwaiter().GetResult();
                    Log.Information("Set Hue Light. Id: {Id} Type: {Type}, DurationMs: {DurationMs}", hueId, hueType, (int)(DateTime.UtcNow - before).TotalMilliseconds);
                }
                else
                {
                    request = Api.GroupedLight.UpdateAsync(hueId, new UpdateGroupedLight
                    {
                        Color = updateLight.Color,
                        ColorTemperature = updateLight.ColorTemperature,
                        Dimming = updateLight.Dimming,
                        On = updateLight.On,
                        Dynamics = updateLight.Dynamics
                    }).GetAwaiter().GetResult();
                    Log.Information("Set Hue Group. Id: {Id} Type: {Type}, DurationMs: {DurationMs}", hueId, hueType, (int)(DateTime.UtcNow - before).TotalMilliseconds);
                }
                if (request.HasErrors)
                {
                    Log.Warning("Hue rejected the light update. Id: {Id}, Errors: {@Errors}", hueId, request.Errors);
                }
                return !request.HasErrors;
            }
            catch (Exception e)
            {
                Log.Error("Exception trying to set HUE light. Exception: {Exception}", e.Message);
                return false;
            }
        }

        /// <summary>
        /// Throws when the bridge reports errors or returns no scene, so callers never receive
        /// null.
        /// </summary>
        internal virtual Scene ReadScene(Guid id)
        {
            var response = Api.Scene.GetByIdAsync(id).GetAwaiter().GetResult();
            var scene = response.HasErrors ? null : response.Data.FirstOrDefault();
            return scene ?? throw new InvalidOperationException($"Could not resolve Hue scene {id}.");
        }

        internal virtual IEnumerable<Light> ReadRoomSceneLights()
        {
            var response = Api.Light.GetAllAsync().GetAwaiter().GetResult();
            if (response.HasErrors)
            {
                throw new InvalidOperationException("Could not read the current state of the Hue scene lights.");
            }

            return response.Data;
        }

        /// <summary>
        /// Recalls the scene with the active action. Exceptions are logged and not rethrown, so
        /// callers get no failure signal.
        /// </summary>
        public void StartScene(Guid id)
        {
            try
            {
                Api.Scene.UpdateAsync(id, new UpdateScene
                {
                    Recall = new Recall
                    {
                        Action = SceneRecallAction.active
                    }
                }).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                Log.Error("Exception trying to play HUE scene. Exception: {Exception}", e.Message);
            }
        }
    }
}
