/*
 * Accepts dispatched commands for the configured Hue lights and for one scene-controller object,
 * queues them, and forwards them from a dedicated thread to the bridge driver. Initialize must run
 * before Start, because Start matches configured lights against the channels Initialize built.
 * Start fills the light map, obtains a driver from the bridge manager, subscribes to the
 * dispatcher and starts the send thread. Stop reverses these steps. State changes reported by the
 * driver come back through OutputChanged and are published as data point values keyed by light Id.
 */
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcControl.Dispatcher;
using Calvavio.ErcPrimitives;
using Calvavio.ErcPrimitives.Types;
using Serilog;
using System.Collections.Concurrent;
using System.Drawing;

namespace Calvavio.ErcControl.PhilipsHue
{
    public class HueBridgeDevice : ControlModule, ICommandSubscriber
    {
        HueBridgeManager _bridgeManager;
        Dictionary<string, HueLightInfo> _lights;
        private DeviceChannel[] _channels;

        private readonly ConcurrentQueue<DispatchableCommand> _hueCommandQueue = new();
        private readonly AutoResetEvent _hueCommandEvent = new(false);

        private bool _cancelThread = false;
        private Thread _sendThread;
        private string? _sceneControllerObjectId;

        public HueBridgeDevice(HueBridgeManager _hueBridgeManager)
        {
            _bridgeManager = _hueBridgeManager;
            _lights = new Dictionary<string, HueLightInfo>();
        }

        HueBridgeDriver? HueBridgeDriver => _driver as HueBridgeDriver;

        internal override void Initialize(CfgDevice cfgDevice)
        {
            base.Initialize(cfgDevice);

            _channels = cfgDevice.Channels.Select(ch => new DeviceChannel()
            {
                Id = ch.Id,
                ResourceType = ch.ResourceType,
                HueDeviceId = ch.HueDeviceId,
                HueDeviceType = ch.HueDeviceType,
            }).ToArray();
        }

        public void HandleCommand(DispatchableCommand command)
        {
            // Only intensity and fade commands are validated here; other command types are still
            // queued, and the send thread drops them unless they target the scene controller.
            if ((command.CommandType is CommandType.LightValueIntensity or CommandType.StartFadeIntensity)
                && !LightCommandValue.IsValid(command, false))
            {
                Log.Warning("Rejected invalid light value for Hue object {ObjectId}", command.ObjectId);
                return;
            }

            _hueCommandQueue.Enqueue(command);
            // The AutoResetEvent merges several Sets into one wake-up, but the send thread drains
            // the whole queue on each wake, so no command is lost.
            _hueCommandEvent.Set();
        }

        public override void Start(ResourceConfiguration resourceConfiguration)
        {
            // Resetting the flag lets Start run again after Stop has ended the previous thread.
            _cancelThread = false;

            // Single throws unless exactly one configured device has this Id.
            var cfgDevice = resourceConfiguration.Devices.Single(u => u.Id == Id);
           

            foreach (var light in resourceConfiguration.Lights.Where(d => d.DeviceId == Id))
            {
                // A light whose ChannelId matches no channel from Initialize is skipped without a
                // log entry.
                var devChannel = _channels.FirstOrDefault(ch => ch.Id == light.ChannelId);
                if (devChannel != null)
                {
                    // Add throws on a duplicate light Id; Stop clears the map, so a later Start
                    // begins empty.
                    _lights.Add(light.Id, new HueLightInfo()
                    {
                        Id = devChannel.HueDeviceId,
                        HueType = devChannel.HueDeviceType,
                        Channel = devChannel,
                    });
                }
            }

            // Only the first external object bound to this device becomes the scene controller.
            _sceneControllerObjectId = resourceConfiguration.ExternalObjects
                .FirstOrDefault(d => d.DeviceId == Id)?.Id;

            if (cfgDevice.Type == DeviceType.Bridge)
            {
                // If no HueBridgeDriver is returned, the send thread still runs, and the
                // null-conditional driver calls in it do nothing.
                _driver = _bridgeManager.CreateBridgeDriver(cfgDevice.HardwareId, cfgDevice.HueApiKey) as HueBridgeDriver;

                if (_driver != null)
                {
                    _driver.Start(this, _channels);
                    SetConnectionState(_driver.GetConnectionState());
                }
                else
                {
                    Log.Error("Could not get an HUE Bridge. Running in offline-mode. DeviceId: {DeviceId}", Id);
                }
            }

            foreach (var lightId in _lights.Keys)
            {
                CommandDispatcher.Instance.Subscribe(lightId, this);
            }

            if (!string.IsNullOrEmpty(_sceneControllerObjectId))
            {
                CommandDispatcher.Instance.Subscribe(_sceneControllerObjectId, this);
            }

            _sendThread = new Thread(SendCommandThread);
            _sendThread.Start();
        }

        private void SendCommandThread()
        {
            while (!_cancelThread)
            {
                while (_hueCommandQueue.TryDequeue(out var command))
                {
                    // The scene check runs before the light lookup, so an Id used by both is
                    // handled as a scene. A missing Scene attribute or a value that is not a Guid
                    // drops the command.
                    if (command.ObjectId == _sceneControllerObjectId)
                    {
                        if (!command.TryGetAttribute<string>("Scene", out string sceneId))
                            continue;

                        if (!Guid.TryParse(sceneId, out var sceneIdGuid))
                            continue;

                        HueBridgeDriver?.StartScene(sceneIdGuid);

                        continue;
                    }

                    if (!_lights.TryGetValue(command.ObjectId, out var light))
                        continue;


                    if (command.CommandType is not (CommandType.LightValueIntensity or CommandType.StartFadeIntensity))
                        continue;

                    // Attributes missing from the command stay null, and the driver then leaves
                    // those parts out of its request.
                    Color? newColor = null;
                    double? newTemperature = null;
                    double? newDuty = null;
                    TimeSpan? fadeTime = null;
                    if (LightCommandValue.TryGetIntensity(command, out var intensity))
                        newDuty = intensity;

                    if (command.TryGetAttribute("Temperature", out double temp))
                        newTemperature = temp;

                    if (command.TryGetAttribute("Color", out Color color))
                        newColor = color;

                    // Duration is read only for fades; for a plain value command fadeTime stays
                    // null, and SetLight turns that into its 200 ms minimum.
                    if(command.CommandType == CommandType.StartFadeIntensity)
                    {
                        if (command.TryGetAttribute("Duration", out TimeSpan duration))
                            fadeTime = duration;
                    }

                    HueBridgeDriver?.SetLight(light.Channel, newColor, newTemperature, newDuty, fadeTime);
                }

                // If a command arrives after the queue was found empty, its Set has already
                // signalled the event, so WaitOne returns at once.
                _hueCommandEvent.WaitOne();
            }
        }

        public override void Stop()
        {
            // Unsubscribing before clearing the queue stops new commands from arriving. The cancel
            // flag must be set before the event is signalled, so the woken thread sees it and
            // exits. Join then waits for any SetLight call that is still running.
            if (_driver != null)
            {
                _driver.Stop();
                _bridgeManager.ReleaseBridgeDriver(_driver);
            }

            foreach (var light in _lights.Keys)
            {
                CommandDispatcher.Instance.Unsubscribe(light, this);
            }

            if (!string.IsNullOrEmpty(_sceneControllerObjectId))
            {
                CommandDispatcher.Instance.Unsubscribe(_sceneControllerObjectId, this);
            }

            _hueCommandQueue.Clear();

            _cancelThread = true;
            _hueCommandEvent.Set();
            _sendThread?.Join();

            // Cleared only after Join, so the send thread no longer reads the dictionary.
            _lights.Clear();
        }

        void SetConnectionState(DeviceConnectionState connectionState)
        {
            ConnectionState = connectionState;

            // Entering Connected triggers a refresh of all light states from the bridge.
            if (connectionState == DeviceConnectionState.Connected)
            {
                _driver?.RequestStatus();
            }
        }

        public override void OutputChanged(DeviceChannel channel, object value)
        {
            // Linear reverse lookup from Hue device Id to light Id. If several lights share one
            // Hue device, only the first in enumeration order is updated. The value must be a
            // Color, or the cast throws.
            var lightId = _lights.Where(l => l.Value.Id == channel.HueDeviceId).Select(l => l.Key).FirstOrDefault();

            if (!string.IsNullOrEmpty(lightId))
            {
                var newValue = (Color)value;
                DataPointManager.Instance.SetDataPointValue(lightId, newValue);
            }
        }
    }
}
