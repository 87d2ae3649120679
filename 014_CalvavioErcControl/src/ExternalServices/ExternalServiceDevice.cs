/*
 * Groups the ExternalObjects on the channels of one external service or box and builds them from
 * configuration. It picks a driver by device type and routes traffic both ways. Objects are
 * created for configured smart objects and lights whose channel id matches one of the device's
 * channels. Start subscribes them with the CommandDispatcher, while Stop unsubscribes them and
 * empties the list. Inputs the driver reports on an object's channel become data point values
 * under that object's id; other inputs go to the base handling. Hint viewer objects are driven
 * separately through SendHint and HideHint, which build ShowHint and Hide commands themselves.
 */
using Calvavio.CommandInterface.Dtos;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcControl.Dispatcher;
using Calvavio.ErcControl.ErcBoxes;
using Calvavio.ErcControl.IoControl;
using Calvavio.ErcControl.Services;
using Calvavio.ErcPrimitives.Types;
using System.Linq;

namespace Calvavio.ErcControl.ExternalServices
{
    public class ExternalServiceDevice : IoDeviceBase
    {
        private readonly DriverFactory _driverFactory;
        /// <summary>
        /// Filled by the two Create methods and cleared on Stop; the same list backs input routing,
        /// hint sending and the hint readiness check.
        /// </summary>
        private readonly List<ExternalObject> _externalObjects = new List<ExternalObject>();

        public ExternalServiceDevice(UdpBoxManager udpBoxManager,
                       DriverFactory driverFactory,
                       GameInfoService gameInfoService)
            : base(udpBoxManager, gameInfoService)
        {
            _driverFactory = driverFactory;
        }

        /// <summary>
        /// Exposes the base class's game info service so each ExternalObject can read the current
        /// language when it handles a command.
        /// </summary>
        public GameInfoService GameInfoService => _gameInfoService;

        /// <summary>
        /// Start Device
        /// </summary>
        public override void Start(ResourceConfiguration cfg)
        {
            // base.Start runs first. The loop then subscribes every object in the list, including
            // hint viewers the ExternalObject constructor leaves out.
            base.Start(cfg);

            foreach (var item in _externalObjects)
            {
                CommandDispatcher.Instance.Subscribe(item.Id, item);
            }
        }

        /// <summary>
        /// Stop device
        /// </summary>
        public override void Stop()
        {
            foreach (var item in _externalObjects)
            {
                // The objects are unsubscribed before the list is cleared, because afterwards this
                // device no longer holds the references needed to remove them from the dispatcher.
                CommandDispatcher.Instance.Unsubscribe(item.Id, item);
            }
            _externalObjects.Clear();

            // The base stop runs only after all objects are detached from the dispatcher.
            base.Stop();
        }

        /// <summary>
        /// Create all smart objects for the Device
        /// </summary>
        protected override void CreateSmartObjectsForDevice(IEnumerable<CfgExternalObject> externalObjects)
        {
            // Configured objects whose ChannelId matches none of the device's channels are skipped
            // without a log entry.
            foreach (CfgExternalObject cfg in externalObjects)
            {
                var device = _channels.FirstOrDefault((ch) => { return ch.Id == cfg.ChannelId; });
                if (device != null)
                {
                    // The matched channel is tagged with the object's id and type before the
                    // ExternalObject is built on it.
                    device.ObjectId = cfg.Id;
                    device.ExternalObjectType = cfg.ObjectType;

                    var newLamp = new ExternalObject(this, cfg.Id, device, externalObjectType: cfg.ObjectType);
                    _externalObjects.Add(newLamp);
                }
            }
        }

        /// <summary>
        /// Create all Lights for the device
        /// </summary>
        protected override void CreateLightsForDevice(IEnumerable<CfgLight> lights)
        {
            // Works like CreateSmartObjectsForDevice, but passes the light type. The object's
            // ChannelSubType becomes the light type name, and its ExternalObjectType keeps the
            // enum default.
            foreach (var cfg in lights)
            {
                var device = _channels.FirstOrDefault((ch) => { return ch.Id == cfg.ChannelId; });

                if (device != null)
                {
                    device.ObjectId = cfg.Id;
                    var newLamp = new ExternalObject(this, cfg.Id, device, lightType: cfg.LightType);
                    _externalObjects.Add(newLamp);
                }
            }
        }

        /// <summary>
        /// Init driver for the device
        /// </summary>
        /// <param name="resourceConfiguration"> with the device cfg for the driver</param>
        protected override void InitDriver(ResourceConfiguration resourceConfiguration)
        {
            // Single throws if no device configuration, or more than one, carries this device's
            // id.
            var deviceCfg = resourceConfiguration.Devices.Single(u => u.Id == this.Id);
            _driverType = deviceCfg.Type;

            // The box types get their driver from UdpBoxManager by hardware id and type. Service
            // and web player types get a new driver from the factory with the configured address,
            // port and numeric id. Any other type leaves _driver as it was before StartDriver
            // runs.
            switch (_driverType)
            {
                case DeviceType.CustomSmartBox:
                case DeviceType.CalvavioMediaBox:
                case DeviceType.CalvavioAudioBox:
                    _driver = _udpBoxManager.GetDriver(_hardwareId, _driverType, NumericId);
                    break;
                case DeviceType.CustomService:
                case DeviceType.WebPlayer:
                    _driver = _driverFactory.Create(_driverType, new DriverSettings { IpAddress = deviceCfg.IpAddress, Port = deviceCfg.Port, NumericId = NumericId });
                    break;
                default:
                    break;
            }
            StartDriver();
        }

        /// <summary>
        /// Called by driver
        /// </summary>
        public override void InputChanged(DeviceChannel channel, Object value)
        {
            // Channels are matched by id; the first object on that channel receives the value.
            var externalInput = _externalObjects.FirstOrDefault(inp => inp.DeviceChannel.Id == channel.Id);
            if (externalInput != null)
            {
                DataPointManager.Instance.SetDataPointValue(externalInput.Id, value);
            }
            else
            {
                // Channels with no ExternalObject fall back to the base class's input handling.
                base.InputChanged(channel , value); // normal smart objects
            }
        }

        /// <summary>
        /// Can the hint introduction be completed on this device
        /// </summary>
        public bool CanCompleteHintIntroduction(HintDeliveryMode mode)
        {
            // Needs a connected device and at least one hint viewer. Because && binds tighter than
            // ||, CustomService and CalvavioMediaBox qualify for any mode, but CalvavioAudioBox
            // only for HintDeliveryMode.None. Every other driver type never qualifies.
            return
                ConnectionState == DeviceConnectionState.Connected && _externalObjects.Any(eo => eo.ExternalObjectType == SmartObjectType.HintViewer)
                &&
                (
                    _driverType == DeviceType.CustomService
                    ||
                    _driverType == DeviceType.CalvavioMediaBox
                    ||
                    _driverType == DeviceType.CalvavioAudioBox && (
                            mode == HintDeliveryMode.None)
                );
        }

        /// <summary>
        /// Send hint to ExternalObject
        /// </summary>
        public void SendHint(Hint hint)
        {
            if (_driver == null) return;

            // The filtered objects are copied to an array, so the loop sends over a fixed set of
            // viewers.
            foreach (var externalObject in _externalObjects.Where(eo => eo.ExternalObjectType == SmartObjectType.HintViewer).ToArray())
            {
                // The percentage is turned into a fraction before formatting, so 75 becomes 0.75.
                var volume = TypeHelper.ToStringAndType(hint.VolumePercentage / 100.0, out _);

                var dtoCommand = new DtoCommand
                {
                    ControlName = externalObject.DeviceChannel?.ExternalObjectName,
                    ChannelType = "SmartObject",
                    ChannelSubType = "HintViewer",
                    CommandType = "ShowHint",
                    Attributes = new Dictionary<string, string>
                    {
                        ["Text"] = hint.Text,
                        ["HintAudioFile"] = hint.AudioFile,
                        ["HintImageFile"] = hint.ImageFile,
                        ["HintVideoFile"] = hint.VideoFile,
                        ["HintIntroId"] = hint.IntroId,
                        ["HintIntroMedia"] = hint.IntroMedia,
                        ["Volume"] = volume
                    }
                };

                _driver.SendCommand(dtoCommand);
            }
        }

        /// <summary>
        /// Hide hint of ExternalObject
        /// </summary>
        public void HideHint()
        {
            if (_driver == null) return;

            foreach (var externalObject in _externalObjects.Where(eo => eo.ExternalObjectType == SmartObjectType.HintViewer).ToArray())
            {
                // Hide carries no attributes; only the viewer's control name identifies the
                // target.
                var dtoCommand = new DtoCommand
                {
                    ControlName = externalObject.DeviceChannel?.ExternalObjectName,
                    ChannelType = "SmartObject",
                    ChannelSubType = "HintViewer",
                    CommandType = "Hide",
                };

                _driver.SendCommand(dtoCommand);
            }
        }
    }
}
