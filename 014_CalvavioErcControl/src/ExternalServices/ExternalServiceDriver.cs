/*
 * Abstract base for drivers that exchange DtoRequest and DtoResponse messages with an external
 * service, leaving the transport to subclasses through SendMessage. Start stores the channels and
 * state handler and starts a heartbeat timer. Once a subclass sets _connectedReadyForHeartBeat,
 * PollTick sends a heartbeat challenge with the current game info. It marks the connection
 * Disconnected when no reply arrives within 4 s of the last one. Subclasses pass each decoded
 * response to HandleResponse, which updates the heartbeat bookkeeping, reports state changes to
 * the handler as typed input values, or resends the configuration on request. Output calls are
 * encoded as ExecuteCommand requests with string attributes.
 */
using Calvavio.CommandInterface.Dtos;
using Calvavio.CommandInterface.Types;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcControl.Services;
using Calvavio.TcpMultiConnectInterface;
using System.Globalization;

namespace Calvavio.ErcControl.ExternalServices
{
    public abstract class ExternalServiceDriver : DriverBase, IDisposable
    {
        private GameInfoService _gameInfoService;
        private IServerAddressesService _serverAddressesService;

        /// <summary>
        /// Transport hook: every request built in this class, including heartbeats, configuration
        /// and commands, goes out through it.
        /// </summary>
        public abstract void SendMessage(DtoRequest dtoRequest);

        protected ExternalServiceDriver(GameInfoService _gameInfoService, IServerAddressesService _serverAddressesService)
        {
            // The parameters shadow the field names, so the fields must be qualified with this.
            this._gameInfoService = _gameInfoService;
            this._serverAddressesService = _serverAddressesService;
        }

        public GameInfoService GameInfoService => _gameInfoService;

        /// <summary>
        /// Initialize External Service
        /// </summary>
        public override void Initialize(DriverSettings driverSettings)
        {
            base.Initialize(driverSettings);
        }

        public override DeviceConnectionState GetConnectionState()
        {
            return ConnectionState;
        }

        private DeviceConnectionState _connectionState;
        /// <summary>
        /// The setter notifies the state handler only on an actual change, so repeated assignments
        /// of the same state raise nothing.
        /// </summary>
        protected DeviceConnectionState ConnectionState
        {
            get { return _connectionState; }
            set
            {
                if (_connectionState != value)
                {
                    _connectionState = value;
                    _driverStateHandler?.ConnectionStateChanged();
                }
            }
        }

        /// <summary>
        /// Null until Start; state changes before that are not reported.
        /// </summary>
        private IDriverStateHandler _driverStateHandler;

        /// <summary>
        /// Start driver
        /// </summary>
        public override void Start(IDriverStateHandler driverStateHandler, DeviceChannel[] channels)
        {
            _channels = channels;
            _driverStateHandler = driverStateHandler;

            // The first tick fires after 100 ms and then every cHeartBeatIntervalMs, but PollTick
            // does nothing until _connectedReadyForHeartBeat is true.
            _heartBeatTimer = new Timer(PollTick, null, 100, cHeartBeatIntervalMs);
        }

        /// <summary>
        /// Stop driver and external service
        /// </summary>
        public override void Stop()
        {
            // stop timer
            _heartBeatTimer?.Dispose();
            _heartBeatTimer = null;

            // The Reset request is sent after the timer is gone, so no heartbeat follows it.
            // ExternalServiceTcp stops its connection only after this method returns, so the
            // request can still be delivered.
            ResetService();

            // Blocks the caller for 100 ms before returning to the subclass's stop logic.
            Thread.Sleep(100);
        }

        /// <summary>
        /// handle response comes from ExternalService
        /// </summary>
        protected void HandleResponse(DtoResponse dtoResponse)
        {
            switch (dtoResponse.ResponseType)
            {
                case ResponseType.HeartBeatReply:
                    {
                        // A reply ends the wait and restarts the timeout window. The state becomes
                        // Connected only while the transport reports it is ready.
                        _waitingForHeartBeat = false;
                        _lastHeartBeatReceivedTimestamp = DateTime.UtcNow;
                        if (_connectedReadyForHeartBeat)
                        {
                            ConnectionState = DeviceConnectionState.Connected;
                        }
                        break;
                    }
                case ResponseType.StateChange:
                    {
                        try
                        {
                            if (dtoResponse.ObjectInfo != null)
                            {
                                // The channel is found by a case-insensitive match of
                                // ExternalObjectName against the response's ControlName, so
                                // "DoorLock" matches "doorlock".
                                var device = _channels.FirstOrDefault((ch) => { return string.Compare(ch.ExternalObjectName, dtoResponse.ObjectInfo.ControlName, ignoreCase: true) == 0; });
                                if (device != null)
                                {
                                    // Output, SmartObject and Process channels parse the state as
                                    // Float, Flag as Boolean and TextInput as String. Any other
                                    // resource type keeps Integer.
                                    DataType dataType = DataType.Integer;
                                    switch (device.ResourceType)
                                    {
                                        case ResourceType.Output:
                                        case ResourceType.SmartObject:
                                        case ResourceType.Process:
                                            dataType = DataType.Float;
                                            break;
                                        case ResourceType.Flag:
                                            dataType = DataType.Boolean;
                                            break;
                                        case ResourceType.TextInput:
                                            dataType = DataType.String;
                                            break;
                                    }
                                    // A state that cannot be parsed as the chosen type is dropped
                                    // without a log entry.
                                    if (TypeHelper.TryToObject(dtoResponse.ObjectInfo.ObjectState, dataType, out var value))
                                    {
                                        _driverStateHandler?.InputChanged(device, value);
                                    }
                                }
                                else
                                {
                                    Serilog.Log.Error("Message received. External Service can't find the ControlName. ServiceName: {ExternalServiceName}, Response: {Response}", Name, dtoResponse);
                                }
                            }
                            else
                            {
                                Serilog.Log.Error("Message received. Missing ObjectInfo. ServiceName: {ExternalServiceName}, Response: {Response}", Name, dtoResponse);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Errors are logged, not rethrown, so one bad state change does not
                            // disturb the caller that delivered the response.
                            Serilog.Log.Error(ex, "Exception in ExternalServiceDriver, HandleResponse, StateChange");
                        }
                    }
                    break;
                case ResponseType.RequestConfigure:
                    {
                        // The service asks for its configuration; this sends the same request the
                        // TCP driver sends on each new connection.
                        ConfigureService();
                    }
                    break;
                default:
                    break;
            }
        }

        public void RequestServiceStatus()
        {
            SendMessage(new DtoRequest
            {
                RequestType = RequestType.GetCurrentStatus
            });
        }

        public void ConfigureService()
        {
            // The service receives the API URL and whether the released configuration should be
            // used.
            var dtoServerInfo = new DtoServerInfo { ApiUrl = _serverAddressesService.ApiUrl, UseReleasedConfig = _gameInfoService.UseReleasedConfig };
            SendMessage(new DtoRequest
            {
                RequestType = RequestType.Configure,
                ServerInfo = dtoServerInfo
            });
        }

        public void ResetService()
        {
            SendMessage(new DtoRequest
            {
                RequestType = RequestType.Reset,
            });
        }

        private bool _waitingForHeartBeat = false;
        /// <summary>
        /// Set by subclasses when their transport is up; the heartbeat and the Connected transition
        /// on a reply both depend on it.
        /// </summary>
        protected bool _connectedReadyForHeartBeat = false;

        /// <summary>
        /// The time this service should send a heartbeat
        /// </summary>
        private const int cHeartBeatIntervalMs = 2500;

        /// <summary>
        /// The time out in ms that needs to be passed before the service will revert back to status not connected
        /// </summary>
        private const int cHeartBeatTimeoutMs = 4000;        

        private Timer _heartBeatTimer = null;
        /// <summary>
        /// Makes a tick skip its work while the previous tick is still running.
        /// </summary>
        private bool _timerBusy = false;

        public void PollTick(object _)
        {
            if (_timerBusy == false && _connectedReadyForHeartBeat)
            {
                _timerBusy = true;
                try
                {
                    var utcNow = DateTime.UtcNow;
                    // While a challenge is outstanding, the tick only checks the timeout and sends
                    // nothing new.
                    if (_waitingForHeartBeat)
                    {
                        if (utcNow > _lastHeartBeatReceivedTimestamp.AddMilliseconds(cHeartBeatTimeoutMs))
                        {
                            _waitingForHeartBeat = false;
                            ConnectionState = DeviceConnectionState.Disconnected;
                        }
                    }
                    else
                    {

                        // After a timeout, the next tick sets the state back to Connected and
                        // restarts the timestamp before sending a fresh challenge. A silent
                        // service therefore alternates between Disconnected and Connected from
                        // tick to tick.
                        if (ConnectionState == DeviceConnectionState.Disconnected)
                        {
                            _lastHeartBeatReceivedTimestamp = utcNow;
                            ConnectionState = DeviceConnectionState.Connected;
                        }

                        Calvavio.CommandInterface.Dtos.DtoGameInfo dtoGameInfo;
                        var gameInfo = _gameInfoService.GetGameInfo();
                        if (gameInfo != null)
                        {
                            dtoGameInfo = new Calvavio.CommandInterface.Dtos.DtoGameInfo
                            {
                                GameState = gameInfo.GameState switch
                                {
                                    Calvavio.ErcBasics.Types.GameState.Running or Calvavio.ErcBasics.Types.GameState.Ready => Calvavio.CommandInterface.Types.GameState.Running,
                                    _ => Calvavio.CommandInterface.Types.GameState.Stopped,
                                },
                                CurrentLanguage = gameInfo.CurrentLanguage,
                                RemainingSeconds = gameInfo.RemainingTime.TotalSeconds,
                                TimeRunning = gameInfo.TimeRunning,
                                GameElapsedSeconds = gameInfo.VirtualElapsedTime.TotalSeconds,
                                WallElapsedSeconds = gameInfo.RealElapsedTime.TotalSeconds,
                                TotalGameSeconds = gameInfo.MaxEscapeTime.TotalSeconds,
                                CorrectionSeconds = gameInfo.GameCorrectionTime.TotalSeconds,
                                IsPaused = gameInfo.IsPaused,
                                SkillLevel = gameInfo.SkillLevel,
                            };
                        }
                        else
                        {
                            // Without game info, the service still gets a complete message:
                            // Running, zero times, language "Default" and skill level "Normal".
                            dtoGameInfo = new Calvavio.CommandInterface.Dtos.DtoGameInfo
                            {
                                GameState = Calvavio.CommandInterface.Types.GameState.Running,
                                RemainingSeconds = 0.0,
                                CurrentLanguage = "Default",
                                TimeRunning = false,
                                GameElapsedSeconds = 0.0,
                                WallElapsedSeconds = 0.0,
                                TotalGameSeconds = 0.0,
                                CorrectionSeconds = 0.0,
                                IsPaused = false,
                                SkillLevel = "Normal"
                            };
                        }

                        var dtoRequest = new DtoRequest
                        {
                            RequestType = RequestType.HeartBeatChallenge,
                            GameInfo = dtoGameInfo
                        };

                        SendMessage(dtoRequest);

                        // Set only after the send returns; the matching reply clears it in
                        // HandleResponse.
                        _waitingForHeartBeat = true;
                    }
                }
                catch (Exception ex)
                {
                    // Only the exception message is logged, and the tick continues to the
                    // busy-flag reset.
                    Serilog.Log.Error("Exception in PollTick in external service. ExternalServiceName: {ExternalServiceName}, Exception: {Exception}", Name, ex.Message);
                }
                // Reached after both success and a caught exception, so a failing tick does not
                // block later ticks.
                _timerBusy = false;
            }
        }

        /// <summary>
        /// Wraps any command, including those from ExternalObject and ExternalServiceDevice, into
        /// an ExecuteCommand request.
        /// </summary>
        public override void SendCommand(DtoCommand dtoCommand)
        {
            var dtoRequest = new DtoRequest
            {
                RequestType = RequestType.ExecuteCommand,
                Command = dtoCommand
            };

            SendMessage(dtoRequest);
        }

        public override void RequestStatus()
        {

        }

        private DateTime _lastHeartBeatReceivedTimestamp;
        private bool _disposedValue;

        private DeviceChannel[] _channels;

        /// <summary>
        /// Only records disposal; subclasses release their own resources and then call this.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        public override void SetOutput(DeviceChannel channel, int value)
        {
            DtoCommand dtoCommand = new DtoCommand
            {
                CommandType = "SetValue",
                ControlName = channel.ExternalObjectName,
                ChannelType = channel.ResourceType.ToString(),
                Attributes = new Dictionary<string, string>
                {
                    { "Value", value.ToString() }
                }
            };

            SendCommand(dtoCommand);
        }

        /// <summary>
        /// The proportion is sent with two decimals in invariant culture, so 0.456 becomes "0.46".
        /// The duration is cut to whole milliseconds, so 1.5999 s becomes "1599".
        /// </summary>
        public override void SetProportion(DeviceChannel channel, double value, TimeSpan transitionDuration)
        {
            DtoCommand dtoCommand = new DtoCommand
            {
                CommandType = "SetPercentage",
                ControlName = channel.ExternalObjectName,
                ChannelType = channel.ResourceType.ToString(),
                Attributes = new Dictionary<string, string>
                {
                    { "Proportion", value.ToString("F2", CultureInfo.InvariantCulture) },
                    { "Duration", ((int)transitionDuration.TotalMilliseconds).ToString() }
                }
            };

            SendCommand(dtoCommand);
        }

        /// <summary>
        /// Sends the pulse value and its length in whole milliseconds.
        /// </summary>
        public override void Pulse(DeviceChannel channel, int value, TimeSpan duration)
        {
            DtoCommand dtoCommand = new DtoCommand
            {
                CommandType = "Pulse",
                ControlName = channel.ExternalObjectName,
                ChannelType = channel.ResourceType.ToString(),
                Attributes = new Dictionary<string, string>
                {
                    { "Value", value.ToString() },
                    { "Duration", ((int)duration.TotalMilliseconds).ToString() }
                }
            };

            SendCommand(dtoCommand);
        }

        /// <summary>
        /// The high time goes in Duration and the low time in Duration2, so 200 ms high and 800 ms
        /// low become "200" and "800".
        /// </summary>
        public override void PulseTrain(DeviceChannel channel, TimeSpan durationHigh, TimeSpan durationLow)
        {
            DtoCommand dtoCommand = new DtoCommand
            {
                CommandType = "RepeatingPulse",
                ControlName = channel.ExternalObjectName,
                ChannelType = channel.ResourceType.ToString(),
                Attributes = new Dictionary<string, string>
                {
                    { "Duration", ((int)durationHigh.TotalMilliseconds).ToString() },
                    { "Duration2", ((int)durationLow.TotalMilliseconds).ToString() }
                }
            };

            SendCommand(dtoCommand);
        }
    }

}
