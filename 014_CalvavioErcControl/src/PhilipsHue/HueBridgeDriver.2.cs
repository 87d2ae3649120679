/*
 * Drives one Hue bridge through the local API client. Light, grouped-light and scene requests are
 * sent synchronously. A background event stream feeds per-device state trackers, and their changes
 * are forwarded to the state handler. Initialize creates the client, Start sets the channels and
 * handler, builds the trackers and starts the stream, and Stop ends the stream. The stream task
 * first refreshes all light states, then reconnects two seconds after each drop until it is
 * cancelled.
 */
using HueApi;
using HueApi.ColorConverters;
using HueApi.ColorConverters.Original.Extensions;
using HueApi.Models;
using HueApi.Models.Requests;
using HueApi.Models.Responses;
using Calvavio.ErcBasics.Types;
using Serilog;
using System.Text.Json;

namespace Calvavio.ErcControl.PhilipsHue
{
    public class HueBridgeDriver : DriverBase
    {
        private static readonly TimeSpan EventStreamReconnectDelay = TimeSpan.FromSeconds(2);

        string? _apiKey;
        LocalHueApi? _localHueApi;

        public string? IpAddress => _ipAddress;

        string? _ipAddress;
        /// <summary>
        /// Makes a call to DoConnectionLogics that arrives while another is running return at once.
        /// </summary>
        bool _busy;
        /// <summary>
        /// Keyed by HueDeviceId; event-stream items and refreshed states are matched to channels
        /// through this map.
        /// </summary>
        private readonly Dictionary<Guid, LightStateTracker> _lightStateTrackers = [];
        private DeviceChannel[] _channels = [];
        private IDriverStateHandler? _driverStateHandler;
        private DeviceConnectionState _connectionState;
        private CancellationTokenSource? _eventStreamCancellationTokenSource;
        private Task? _eventStreamTask;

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
            set
            {
                // The handler is notified only on a real change, so repeated assignments of the
                // same state are silent.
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

        public void ChangeIpAddress(string? ipAddress)
        {
            if (_ipAddress == ipAddress)
                return;

            // Whether the stream was running is captured before StopEventStreamListener nulls the
            // token source; the stream is restarted only in that case, on the new client.
            var stream = _eventStreamCancellationTokenSource != null;
            StopEventStreamListener();
            _ipAddress = ipAddress;
            _localHueApi = new LocalHueApi(_ipAddress, _apiKey);
            if (stream)
            {
                StartEventStreamListener();
            }
        }

        public override void RequestStatus()
        {
            // Fire-and-forget; RefreshAllLightStatesAsync catches and logs its own exceptions.
            _ = RefreshAllLightStatesAsync();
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

        public void DoConnectionLogics()
        {
            // With no API key the state is Disconnected. From Disconnected the state passes
            // through Connecting first, so the handler sees that step. It becomes Connected only
            // if the bridge query returns at least one entry; a null response makes the comparison
            // false and gives Disconnected, as do exceptions.
            if (_busy)
                return;

            _busy = true;

            try
            {
                if (string.IsNullOrEmpty(_apiKey))
                {
                    ConnectionState = DeviceConnectionState.Disconnected;
                    return;
                }

                if(_connectionState == DeviceConnectionState.Disconnected)
                {
                    ConnectionState = DeviceConnectionState.Connecting;
                }

                var response = _localHueApi.Bridge.GetAllAsync().GetAwaiter().GetResult();
                ConnectionState = response?.Data.Count > 0 ? DeviceConnectionState.Connected : DeviceConnectionState.Disconnected;               
            }
            catch (Exception ex)
            {
                Log.Error("Error getting device info from Hue bridge. Exception: {Message}", ex.Message);
                ConnectionState = DeviceConnectionState.Disconnected;
            }
            finally
            {
                _busy = false;
            }
        }

        private void InitializeLightStateTrackers()
        {
            // Old trackers are unhooked before the map is cleared, so a repeated Start leaves no
            // stale handlers. Channels with an empty Guid get no tracker; for duplicate Hue Ids
            // the last channel wins.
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
                    HueType = channel.HueDeviceType,
                };
                tracker.OnLightStateChanged += HandleLightStateChanged;
                _lightStateTrackers[channel.HueDeviceId] = tracker;
            }
        }

        private void StartEventStreamListener()
        {
            // No-op without a client or key, or when a stream is already running, so the message
            // handler is never attached twice.
            if (_localHueApi == null || string.IsNullOrEmpty(_apiKey) || _eventStreamCancellationTokenSource != null)
                return;

            _eventStreamCancellationTokenSource = new CancellationTokenSource();
            _localHueApi.OnEventStreamMessage += HandleEventStreamMessage;
            _eventStreamTask = RunEventStreamAsync(_eventStreamCancellationTokenSource.Token);
        }

        private void StopEventStreamListener()
        {
            if (_localHueApi != null)
            {
                _localHueApi.OnEventStreamMessage -= HandleEventStreamMessage;
                _localHueApi.StopEventStream();
            }

            // The fields are nulled before cancelling, so a following StartEventStreamListener is
            // not blocked. The token source is disposed at once only if the task is already done;
            // otherwise it is disposed in a continuation after the task ends.
            var cancellationTokenSource = _eventStreamCancellationTokenSource;
            var task = _eventStreamTask;
            _eventStreamCancellationTokenSource = null;
            _eventStreamTask = null;
            if (cancellationTokenSource == null)
                return;

            cancellationTokenSource.Cancel();
            if (task == null || task.IsCompleted)
            {
                cancellationTokenSource.Dispose();
                return;
            }

            _ = task.ContinueWith(_ => cancellationTokenSource.Dispose(), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        private async Task RunEventStreamAsync(CancellationToken cancellationToken)
        {
            await RefreshAllLightStatesAsync();

            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    Log.Information("Starting Hue EventStream. Bridge: {BridgeIp}", _ipAddress);
                    await _localHueApi!.StartEventStream(null, cancellationToken);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    Log.Warning("Hue EventStream disconnected. Bridge: {BridgeIp}, Error: {Message}", _ipAddress, ex.Message);
                }

                if (cancellationToken.IsCancellationRequested)
                    break;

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

        private void HandleEventStreamMessage(string bridgeIp, List<EventStreamResponse> events)
        {
            try
            {
                // Only light and grouped_light items with a tracked Id are applied. Exceptions are
                // logged so they do not reach the stream's event source.
                foreach (var item in events.SelectMany(hueEvent => hueEvent.Data))
                {
                    if (item.Type is not "light" and not "grouped_light")
                        continue;

                    if (!_lightStateTrackers.TryGetValue(item.Id, out var tracker))
                        continue;

                    tracker.ApplyEvent(item);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error processing Hue EventStream message. Bridge: {BridgeIp}, Error: {Message}", bridgeIp, ex.Message);
            }
        }

        private void HandleLightStateChanged(object? sender, LightStateEventArgs e)
        {
            _driverStateHandler?.OutputChanged(e.Channel, e.ActualColor);
        }

        private async Task RefreshAllLightStatesAsync()
        {
            try
            {
                var lightStates = await _localHueApi!.Light.GetAllAsync();
                // A failed light query is logged and grouped lights are still queried; a failed
                // grouped-light query ends the refresh.
                if (lightStates.HasErrors)
                {
                    Log.Error("Error refreshing Hue light states. HueError: {@HueErrors}", lightStates.Errors);
                }
                else
                {
                    foreach (var lightState in lightStates.Data)
                    {
                        UpdateTrackerState(lightState.Id, lightState);
                    }
                }

                var groupedLightStates = await _localHueApi!.GroupedLight.GetAllAsync();
                if (groupedLightStates.HasErrors)
                {
                    Log.Error("Error refreshing Hue grouped light states. HueError: {@HueErrors}", groupedLightStates.Errors);
                    return;
                }

                foreach (var groupedLightState in groupedLightStates.Data)
                {
                    UpdateTrackerState(groupedLightState.Id, groupedLightState);
                }
            }
            catch (Exception ex)
            {
                Log.Warning("Unable to refresh Hue light states. Bridge: {BridgeIp}, Error: {Message}", _ipAddress, ex.Message);
            }
        }

        private void UpdateTrackerState(Guid hueId, object resourceState)
        {
            if (!_lightStateTrackers.TryGetValue(hueId, out var tracker))
                return;

            // The JSON round trip turns a grouped-light resource into the Light model as well, so
            // one tracker method serves both; properties with no Light counterpart are dropped.
            var json = JsonSerializer.Serialize(resourceState);
            var light = JsonSerializer.Deserialize<Light>(json);
            tracker.UpdateActualColor(light);
        }

        public void SetLight(DeviceChannel channel, System.Drawing.Color? color, double? temperature, double? intensity, TimeSpan? fadeTime)
        {
            var hueId = channel.HueDeviceId;
            var hueType = channel.HueDeviceType;

            // After this fadeTime is never null, so every request carries Dynamics.
            fadeTime ??= TimeSpan.Zero;

            try
            {
                // Build the update request
                var request = new UpdateLight();
                // Color takes priority; temperature is sent only when no color is given.
                if (color.HasValue)
                {
                    request.Color = HueApiColorHelper.ToRgbColor(color.Value).ToColor();
                }
                else if (temperature.HasValue)
                {
                    request.ColorTemperature = HueApiColorHelper.ToColorTemperature(temperature.Value);
                }

                if (intensity.HasValue)
                {
                    // Intensity is scaled by 100, so 0.5 becomes brightness 50; exactly 0 also
                    // switches the light off.
                    request.Dimming = new Dimming
                    {
                        Brightness = intensity.Value * 100d
                    };

                    request.On = new On
                    {
                        IsOn = intensity.Value != 0
                    };
                }

                if (fadeTime != null)
                {
                    request.Dynamics = new Dynamics
                    {
                        Duration = fadeTime.Value.TotalMilliseconds < 200 ? 200 : (int)fadeTime.Value.TotalMilliseconds
                    };
                }

                var start = DateTime.UtcNow;
                // Any type other than exactly "light" is sent as a grouped light, with the same
                // fields copied into the group request.
                if (hueType == "light")
                {                    
                    _localHueApi.Light.UpdateAsync(hueId, request).GetAwaiter().GetResult();
                    Log.Information("Set Hue Light. Id: {Id} Type: {Type}, DurationMs: {DurationMs}", hueId, hueType, (int)(DateTime.UtcNow - start).TotalMilliseconds);
                }
                else 
                {
                    _localHueApi.GroupedLight.UpdateAsync(hueId, new UpdateGroupedLight()
                    {
                        Color = request.Color,
                        ColorTemperature = request.ColorTemperature,
                        Dimming = request.Dimming,
                        On = request.On,
                        Dynamics = request.Dynamics
                    }).GetAwaiter().GetResult();

                    Log.Information("Set Hue Group. Id: {Id} Type: {Type}, DurationMs: {DurationMs}", hueId, hueType, (int)(DateTime.UtcNow - start).TotalMilliseconds);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Exception trying to set HUE light. Exception: {Exception}", ex.Message);
            }
        }

        public void StartScene(Guid id)
        {
            try
            {
                // Recalls the scene with the active action; failures are only logged.
                _localHueApi.Scene.UpdateAsync(id, new UpdateScene()
                {
                    Recall = new Recall()
                    {
                        Action = SceneRecallAction.active
                    }
                }).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Log.Error("Exception trying to play HUE scene. Exception: {Exception}", ex.Message);
            }
        }
    }
}
