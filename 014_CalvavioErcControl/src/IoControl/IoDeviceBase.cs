/*
 * Builds channel-bound input and output objects for one configured I/O device, registers them with
 * the command dispatcher, and connects a hardware driver. Initialize must run first: it copies the
 * hardware settings and builds the channel array. Start then filters the resource configuration
 * down to this device's entries, creates objects on those channels, subscribes them and publishes
 * their state, and only then selects and starts a driver. The driver reports back through
 * InputChanged and OutputChanged, which route each value by channel Id. Whenever the device
 * becomes Connected, status is requested and every output resends its desired state, so commands
 * given while offline reach the hardware.
 */
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcControl.Dispatcher;
using Calvavio.ErcControl.ErcBoxes;
using Calvavio.ErcControl.RobotElectronics;
using Calvavio.ErcControl.Services;
using Calvavio.ErcPrimitives.Types;
using Calvavio.Logging;
using Serilog;

namespace Calvavio.ErcControl.IoControl;

/// <summary>
/// Subclasses can override InitDriver and each Create*ForDevice hook to change which drivers and
/// objects are built.
/// </summary>
public class IoDeviceBase : ControlModule
{
    /// <summary>
    /// Filled by Start and emptied by Stop; channel lookups take the first match, so only the first
    /// object on a given channel Id receives driver updates.
    /// </summary>
    private readonly List<InputBase> _inputs = [];

    private readonly List<OutputBase> _outputs = [];

    protected readonly UdpBoxManager _udpBoxManager;
    protected readonly GameInfoService _gameInfoService;
    private readonly List<DispatchableCommand> _defaultResetCommands = [];
    private readonly List<DispatchableCommand> _defaultStartCommands = [];

    /// <summary>
    /// Null until InitDriver or HandleDiscoveredDevice assigns a driver, and again after Stop;
    /// every output call goes through Driver?. and does nothing while it is null.
    /// </summary>
    public DriverBase? Driver => _driver;

    /// <summary>
    /// Used to request a UDP driver and to recognise this box in HandleDiscoveredDevice.
    /// </summary>
    protected string _hardwareId = "";
    private string _ipAddress = "";
    private int _port;
    /// <summary>
    /// The objects created in Start share these channel instances and write their resource Id into
    /// each channel's ObjectId.
    /// </summary>
    protected DeviceChannel[] _channels = [];
    /// <summary>
    /// Stored by InitDriver so that HandleDiscoveredDevice can later request a driver of the same
    /// type.
    /// </summary>
    protected DeviceType _driverType;

    public IoDeviceBase(UdpBoxManager udpBoxManager, GameInfoService gameInfoService)
    {
        _udpBoxManager = udpBoxManager;
        _gameInfoService = gameInfoService;
    }

    /// <summary>
    /// Each configured channel is paired with the node whose Name equals its GroupName; if no node
    /// matches, the channel becomes a plain Channel with a null NodeId.
    /// </summary>
    internal override void Initialize(CfgDevice cfgDevice)
    {
        base.Initialize(cfgDevice);
        _hardwareId = cfgDevice.HardwareId;
        _ipAddress = cfgDevice.IpAddress;
        _port = cfgDevice.Port;
        _channels = cfgDevice.Channels.Select(ch =>
        {
            var node = cfgDevice.Nodes.FirstOrDefault(nd => nd.Name == ch.GroupName);
            return new DeviceChannel
            {
                Id = ch.Id,
                Address = ch.Address,
                GroupName = ch.GroupName,
                ExternalObjectName = ch.ExternalObjectName,
                ResourceType = ch.ResourceType,
                NodeType = node?.NodeType ?? DeviceNodeType.Channel,
                NodeId = node?.NodeId,
                ControllerId = ch.ControllerId,
                VariantId = ch.VariantId
            };
        }).ToArray();
    }

    /// <summary>
    /// An entry whose channel is not in the array is logged and skipped. Objects are subscribed and
    /// published before a driver exists, so a command that arrives in that window only updates
    /// local state and data points.
    /// </summary>
    public override void Start(ResourceConfiguration resourceConfiguration)
    {
        _defaultResetCommands.Clear();
        _defaultStartCommands.Clear();
        var resOutputs = resourceConfiguration.Outputs.Where(d => d.DeviceId == Id).ToList();
        var resActuators = resourceConfiguration.Actuators.Where(d => d.DeviceId == Id).ToList();
        var resInputs = resourceConfiguration.Inputs.Where(d => d.DeviceId == Id).ToList();
        var resTextInputs = resourceConfiguration.TextInputs.Where(d => d.DeviceId == Id).ToList();
        var resSensors = resourceConfiguration.Sensors.Where(d => d.DeviceId == Id).ToList();
        var resRfids = resourceConfiguration.Rfids.Where(d => d.DeviceId == Id).ToList();
        var resSmartObjects = resourceConfiguration.ExternalObjects.Where(d => d.DeviceId == Id).ToList();
        var resLights = resourceConfiguration.Lights.Where(d => d.DeviceId == Id).ToList();

        CreateOutputsForDevice(resOutputs);
        CreateActuatorsForDevice(resActuators);
        CreateInputsForDevice(resInputs);
        CreateTextInputsForDevice(resTextInputs);
        CreateSensorsForDevice(resSensors);
        CreateRfidsForDevice(resRfids);
        CreateSmartObjectsForDevice(resSmartObjects);
        CreateLightsForDevice(resLights);

        // The dispatcher subscription is keyed by the output's own Id, and DispatchState publishes
        // its initial Value as a data point.
        foreach (var output in _outputs)
        {
            CommandDispatcher.Instance.Subscribe(output.Id, output);
            output.DispatchState();
        }

        foreach (var input in _inputs)
        {
            CommandDispatcher.Instance.Subscribe(input.Id, input);
            input.DispatchValue();
        }

        // The driver comes last, so StartDriver's default-value pass and any Connected resend
        // cover the complete output list.
        InitDriver(resourceConfiguration);
    }

    protected virtual void InitDriver(ResourceConfiguration resourceConfiguration)
    {
        // Single throws unless exactly one configured device has this Id.
        var device = resourceConfiguration.Devices.Single(u => u.Id == Id);

        _driverType = device.Type;
        // The two UDP box types take their driver from the manager, and the ETH484 type is built
        // from the configured IP address and port. Any other type assigns no driver here, so
        // StartDriver logs offline mode.
        switch (_driverType)
        {
            case DeviceType.CustomIoBox:
            case DeviceType.CalvavioSBusBox:
                _driver = _udpBoxManager.GetDriver(_hardwareId, _driverType, NumericId);
                break;

            case DeviceType.RobotElectronicsETH484:
                _driver = new RobotElectronicsETH484(_ipAddress, _port);
                break;

            default:
                break;
        }

        StartDriver();
    }

    /// <summary>
    /// Names the driver after the module Id and starts it with this module as callback target and
    /// with the channel array. It then writes each output's default and adopts the connection state
    /// that the driver reports.
    /// </summary>
    protected void StartDriver()
    {
        if (_driver != null)
        {
            _driver.SetName(Id);
            _driver.Start(this, _channels);

            foreach (var output in _outputs)
            {
                // Defaults are written before the connection state is applied, so a Connected
                // state resends exactly these defaults through SendDesiredState.
                output.SetDefaultValue();
            }

            SetConnectionState(_driver.GetConnectionState());
        }
        else
        {
            Log.Error("Could not get a driver. Running in offline-mode. DeviceId: {DeviceId}", Id);
        }
    }

    /// <summary>
    /// Runs only when the discovered Id matches this box and no driver is held, so rediscovering a
    /// running box does nothing. It relies on InitDriver having stored the driver type.
    /// </summary>
    public override void HandleDiscoveredDevice(string hardwareId)
    {
        if (hardwareId == _hardwareId && _driver == null)
        {
            SetConnectionState(DeviceConnectionState.Disconnected);
            _driver = _udpBoxManager.GetDriver(_hardwareId, _driverType, NumericId);
            StartDriver();
        }
    }

    /// <summary>
    /// Returns the first channel with that Id, or null; each caller logs a null result and skips
    /// that entry.
    /// </summary>
    protected DeviceChannel? GetChannel(int channelId)
    {
        return _channels.FirstOrDefault(ch => ch.Id == channelId);
    }

    /// <summary>
    /// Each output becomes an OutDiscrete that carries its Invert flag, and the channel records the
    /// output's Id as its ObjectId.
    /// </summary>
    protected virtual void CreateOutputsForDevice(IEnumerable<CfgInputOutput> outputs)
    {
        foreach (var output in outputs)
        {
            var channel = GetChannel(output.ChannelId);
            if (channel == null)
            {
                Log.Warning("Output channel not found. DeviceId: {DeviceId}, ChannelId: {ChannelId}", Id, output.ChannelId);
                continue;
            }

            var outOutput = new OutDiscrete(this, output.Id, channel)
            {
                Invert = output.Invert
            };
            channel.ObjectId = output.Id;
            _outputs.Add(outOutput);
        }
    }

    /// <summary>
    /// Actuators share the _outputs list with discrete outputs, so subscription, default values,
    /// resends and Stop treat both kinds alike.
    /// </summary>
    protected virtual void CreateActuatorsForDevice(IEnumerable<CfgActuator> actuators)
    {
        foreach (var actuator in actuators)
        {
            var channel = GetChannel(actuator.ChannelId);
            if (channel == null)
            {
                Log.Warning("Actuator channel not found. DeviceId: {DeviceId}, ChannelId: {ChannelId}", Id, actuator.ChannelId);
                continue;
            }

            var outActuator = new OutActuator(this, actuator.Id, channel);
            channel.ObjectId = actuator.Id;
            _outputs.Add(outActuator);
        }
    }

    /// <summary>
    /// Inputs get no device reference; they receive values only through InputChanged.
    /// </summary>
    protected virtual void CreateInputsForDevice(IEnumerable<CfgInputOutput> inputs)
    {
        foreach (var input in inputs)
        {
            var channel = GetChannel(input.ChannelId);
            if (channel == null)
            {
                Log.Warning("Input channel not found. DeviceId: {DeviceId}, ChannelId: {ChannelId}", Id, input.ChannelId);
                continue;
            }

            var inDiscrete = new InDiscrete(input.Id, channel)
            {
                Invert = input.Invert
            };
            channel.ObjectId = input.Id;
            _inputs.Add(inDiscrete);
        }
    }

    protected virtual void CreateTextInputsForDevice(IEnumerable<CfgTextInput> textInputs)
    {
        foreach (var textInput in textInputs)
        {
            var channel = GetChannel(textInput.ChannelId);
            if (channel == null)
            {
                Log.Warning("TextInput channel not found. DeviceId: {DeviceId}, ChannelId: {ChannelId}", Id, textInput.ChannelId);
                continue;
            }

            var inText = new InText(textInput.Id, channel);
            channel.ObjectId = textInput.Id;
            _inputs.Add(inText);
        }
    }

    /// <summary>
    /// Sensors also receive the game info service. Their thresholds arrive later through
    /// LoadLogicSetup.
    /// </summary>
    protected virtual void CreateSensorsForDevice(IEnumerable<CfgSensor> sensors)
    {
        foreach (var sensor in sensors)
        {
            var channel = GetChannel(sensor.ChannelId);
            if (channel == null)
            {
                Log.Warning("Sensor channel not found. DeviceId: {DeviceId}, ChannelId: {ChannelId}", Id, sensor.ChannelId);
                continue;
            }

            var inSensor = new InSensor(sensor.Id, channel, _gameInfoService);
            channel.ObjectId = sensor.Id;
            _inputs.Add(inSensor);
        }
    }

    protected virtual void CreateRfidsForDevice(IEnumerable<CfgRfid> rfids)
    {
        foreach (var rfid in rfids)
        {
            var channel = GetChannel(rfid.ChannelId);
            if (channel == null)
            {
                Log.Warning("RFID channel not found. DeviceId: {DeviceId}, ChannelId: {ChannelId}", Id, rfid.ChannelId);
                continue;
            }

            var inRfid = new InRfid(rfid.Id, channel);
            channel.ObjectId = rfid.Id;
            _inputs.Add(inRfid);
        }
    }

    /// <summary>
    /// These hooks are empty, so external objects and lights filtered in Start are dropped unless a
    /// subclass overrides them.
    /// </summary>
    protected virtual void CreateSmartObjectsForDevice(IEnumerable<CfgExternalObject> smartObject)
    {
    }

    protected virtual void CreateLightsForDevice(IEnumerable<CfgLight> lights)
    {
    }

    /// <summary>
    /// Tears down everything Start built and stops and drops the driver; the channel array from
    /// Initialize is kept, so a later Start can rebuild from configuration.
    /// </summary>
    public override void Stop()
    {
        foreach (var output in _outputs)
        {
            CommandDispatcher.Instance.Unsubscribe(output.Id, output);
            // Only OutDiscrete overrides Stop; after it, that output ignores any further command,
            // including one already waiting on its lock.
            output.Stop();
        }

        foreach (var input in _inputs)
        {
            CommandDispatcher.Instance.Unsubscribe(input.Id, input);
        }

        _inputs.Clear();
        _outputs.Clear();
        _driver?.Stop();
        _driver = null;
    }

    /// <summary>
    /// Each sensor takes the first setup with a matching Id; a sensor without a setup keeps its
    /// current one until ClearLogicSetup runs.
    /// </summary>
    public override void LoadLogicSetup(LogicConfiguration logicConfiguration)
    {
        Log.Information("Set Sensor Setups");
        foreach (var sensor in _inputs.OfType<InSensor>())
        {
            var sensorSetup = logicConfiguration.SensorSetups.FirstOrDefault(s => s.Id == sensor.Id);
            if (sensorSetup != null) sensor.SetSensorSetup(sensorSetup.Thresholds, sensorSetup.Hysteresis, sensorSetup.MinValue, sensorSetup.MaxValue);
        }
    }

    public override void ClearLogicSetup()
    {
        foreach (var inSensor in _inputs.OfType<InSensor>())
        {
            inSensor.ClearSensorSetup();
        }
    }

    /// <summary>
    /// Called only from StartDriver and HandleDiscoveredDevice; on Connected it asks for status and
    /// pushes each output's desired state so the hardware matches what was commanded.
    /// </summary>
    private void SetConnectionState(DeviceConnectionState connectionState)
    {
        ConnectionState = connectionState;

        if (connectionState == DeviceConnectionState.Connected)
        {
            _driver?.RequestStatus();

            foreach (var output in _outputs)
            {
                output.SendDesiredState();
            }
        }
    }

    /// <summary>
    /// Runs the base handling first, then performs the same status request and resend as
    /// SetConnectionState when the new state is Connected.
    /// </summary>
    public override void ConnectionStateChanged()
    {
        base.ConnectionStateChanged();
        if (ConnectionState == DeviceConnectionState.Connected)
        {
            _driver?.RequestStatus();

            foreach (var output in _outputs)
            {
                output.SendDesiredState();
            }
        }
    }

    /// <summary>
    /// Driver callback: the value goes to the first input whose channel Id matches, and is dropped
    /// if no input sits on that channel.
    /// </summary>
    public override void InputChanged(DeviceChannel channel, object value)
    {
        _inputs.FirstOrDefault(inp => inp.Channel.Id == channel.Id)?.SetValue(value);
    }

    /// <summary>
    /// Readback from the hardware goes to SetActualValue, which can move the reported value away
    /// from the commanded one.
    /// </summary>
    public override void OutputChanged(DeviceChannel channel, object value)
    {
        _outputs.FirstOrDefault(inp => inp.Channel.Id == channel.Id)?.SetActualValue(value);
    }
}

/// <summary>
/// Proportional output that keeps its actual and desired proportions as doubles; every command sets
/// both together.
/// </summary>
internal class OutActuator : OutputBase
{
    protected double _actualValue;
    protected double _desiredProportion;

    public OutActuator(IoDeviceBase ioDevice, string id, DeviceChannel channel) : base(ioDevice, id, channel)
    {
    }

    public override object Value => _actualValue;

    /// <summary>
    /// Both command types need a Proportion attribute and are ignored without one.
    /// SetRelativeOutputProp passes Duration to the driver, and if Duration is absent it logs an
    /// error and applies the change immediately.
    /// </summary>
    public override void HandleCommand(DispatchableCommand command)
    {
        switch (command.CommandType)
        {
            case CommandType.SetRelativeOutput:
                if (command.TryGetAttribute<double>(BuiltInAttributeKeys.Proportion, out double relativeProportion))
                {
                    SetProportion(relativeProportion, TimeSpan.Zero);
                }
                break;

            case CommandType.SetRelativeOutputProp:
                {
                    if (command.TryGetAttribute<double>(BuiltInAttributeKeys.Proportion, out double proportion))
                    {
                        if (command.TryGetAttribute<TimeSpan>(BuiltInAttributeKeys.Duration, out TimeSpan duration))
                        {
                            SetProportion(proportion, duration);
                        }
                        else
                        {
                            TraceLog.Error("DigitalOutput, Missing Duration for TransitionPercentage. ObjectId: " + command.ObjectId);
                            SetProportion(proportion, TimeSpan.Zero);
                        }
                    }
                }
                break;
        }
    }

    public override void SendDesiredState()
    {
        SetProportion(_desiredProportion, TimeSpan.Zero);
    }

    /// <summary>
    /// Stores and publishes the value even when no driver is present, so the data point shows the
    /// commanded proportion while offline.
    /// </summary>
    private void SetProportion(double proportion, TimeSpan duration)
    {
        _actualValue = proportion;
        _desiredProportion = proportion;
        _ioDevice?.Driver?.SetProportion(Channel, proportion, duration);
        DispatchState();
    }

    /// <summary>
    /// The cast requires a boxed double. Only a changed value is republished, and
    /// _desiredProportion is left alone, so a reconnect resends the last commanded proportion
    /// rather than the readback.
    /// </summary>
    internal override void SetActualValue(object value)
    {
        var v = (double)value;
        if (v != _actualValue)
        {
            _actualValue = v;
            DispatchState();
        }
    }

    /// <summary>
    /// Writes a proportion of 0 immediately; StartDriver calls this before the connection state is
    /// applied.
    /// </summary>
    internal override void SetDefaultValue()
    {
        SetProportion(0, TimeSpan.Zero);
    }
}

/// <summary>
/// Digital output with optional inversion; Invert is applied when commands are translated and again
/// to readback from the driver.
/// </summary>
internal class OutDiscrete : OutputBase
{
    protected int _actualValue;
    protected int _desiredValue;
    /// <summary>
    /// Set by Stop under _outputGate; once it is true, HandleCommand returns without acting.
    /// </summary>
    private bool _stopped;
    private readonly object _outputGate = new();

    public OutDiscrete(IoDeviceBase ioDevice, string id, DeviceChannel channel) : base(ioDevice, id, channel)
    {
    }

    public bool Invert { get; set; }

    public override object Value => _actualValue;

    /// <summary>
    /// Commands are handled one at a time under the lock. The scope makes
    /// EventSourceContext.Current reflect the command's source until handling ends; Pulse reads it
    /// for its report.
    /// </summary>
    public override void HandleCommand(DispatchableCommand command)
    {
        lock (_outputGate)
        {
            if (_stopped)
            {
                return;
            }

            using var sourceScope = EventSourceContext.Begin(command.Source, command.LogContext);
            HandleCommandCore(command);
        }
    }

    private void HandleCommandCore(DispatchableCommand command)
    {
        switch (command.CommandType)
        {
            // The logics send On/Off/Pulse (locks and switches) and OutputOnOff (emergency lights),
            // the Designer's output test CommandOutputMonostable and its effects (and the script's
            // setValue) SetValue, for the same jobs as SetHigh/SetLow/PulseOutput/SetDigital.
            case CommandType.SetDigital:
            case CommandType.OutputOnOff:
            case CommandType.CommandOutputMonostable:
            case CommandType.SetValue:
                // The Value attribute is treated as a logical level and then passed through
                // Invert. For example, with Invert set, Value 5 gives true != true, which writes
                // 0. The report carries the requested value, not the value written.
                if (command.TryGetAttribute<int>(BuiltInAttributeKeys.Value, out int outValue))
                {
                    SetOutput(GetDigitalValue(outValue), suppressValueLog: true);
                    ReportCommand(command.CommandType, outValue, null, command.IsOperatorRequest);
                }
                else
                {
                    // Without a usable Value the output stays unchanged, and the report carries
                    // the current value plus an error text.
                    ReportCommand(command.CommandType, _actualValue, "Missing or invalid Value; command was not applied.", command.IsOperatorRequest);
                }
                break;

            case CommandType.SetHigh:
            case CommandType.On:
                // The report carries _actualValue, which after SetOutput is the mapped channel
                // level.
                SetOutput(GetDigitalValue(1), suppressValueLog: true);
                ReportCommand(command.CommandType, _actualValue, isOperatorRequest: command.IsOperatorRequest);
                break;

            case CommandType.SetLow:
            case CommandType.Off:
                SetOutput(GetDigitalValue(0), suppressValueLog: true);
                ReportCommand(command.CommandType, _actualValue, isOperatorRequest: command.IsOperatorRequest);
                break;

            case CommandType.PulseOutput:
            case CommandType.Pulse:
                // A single pulse drives the logical on level (1, or 0 when inverted) for Duration.
                // The driver ends the pulse, and _actualValue is not changed here.
                if (command.TryGetAttribute<TimeSpan>(BuiltInAttributeKeys.Duration, out TimeSpan duration))
                {
                    Pulse(duration, GetDigitalValue(1), command.IsOperatorRequest);
                }
                else
                {
                    // Without a Duration the output is written to 0, and the report states that
                    // the pulse was not applied.
                    TraceLog.Error("DigitalOutput, Missing Duration for Pulse. ObjectId: " + command.ObjectId);
                    SetOutput(0, suppressValueLog: true);
                    ReportCommand(command.CommandType, 0, "Missing or invalid Duration; output reset to 0.", command.IsOperatorRequest);
                }
                break;

            case CommandType.PulseOutputRepeating:
                if (command.TryGetAttribute<TimeSpan>(BuiltInAttributeKeys.Duration, out TimeSpan durationHigh) &&
                    command.TryGetAttribute<TimeSpan>(BuiltInAttributeKeys.Duration2, out TimeSpan durationLow))
                {
                    // With Invert set, the two durations are swapped so the logical on-time stays
                    // Duration. For example, Duration 200 ms and Duration2 800 ms become an 800 ms
                    // high, 200 ms low train at the driver.
                    Pulse(Invert ? durationLow : durationHigh, Invert ? durationHigh : durationLow, command.IsOperatorRequest);
                }
                else
                {
                    TraceLog.Error("DigitalOutput, Missing Duration for Repeating Pulse. ObjectId: " + command.ObjectId);
                    SetOutput(0, suppressValueLog: true);
                    ReportCommand(command.CommandType, 0, "Missing or invalid pulse durations; output reset to 0.", command.IsOperatorRequest);
                }
                break;
        }
    }

    /// <summary>
    /// Resends the last value written by SetOutput, which is already in channel terms.
    /// </summary>
    public override void SendDesiredState()
    {
        SetOutput(_desiredValue);
    }

    /// <summary>
    /// Maps a logical level to a channel level: with Invert false, 0 gives 0 and any nonzero value
    /// gives 1; with Invert true, 0 gives 1 and nonzero gives 0.
    /// </summary>
    private int GetDigitalValue(int value)
    {
        return Invert != (value != 0) ? 1 : 0;
    }

    /// <summary>
    /// Public overload: writes the value as given, without Invert, and logs the data point value
    /// normally.
    /// </summary>
    public void SetOutput(int value)
    {
        SetOutput(value, suppressValueLog: false);
    }

    /// <summary>
    /// Clears the stored pulse record first, so a stale pulse is no longer reported. It then keeps
    /// the value as both actual and desired, writes it if a driver exists, and publishes it.
    /// </summary>
    private void SetOutput(int value, bool suppressValueLog)
    {
        DataPointManager.Instance.SetOutputPulse(Id, null);
        _actualValue = value;
        _desiredValue = _actualValue;
        _ioDevice.Driver?.SetOutput(Channel, value);
        DispatchState(suppressValueLog);
    }

    /// <summary>
    /// The driver handles timing. The pulse is recorded as a data point and queued as an
    /// OutputActivity action even when no driver is present.
    /// </summary>
    public void Pulse(TimeSpan pulse, int value, bool isOperatorRequest = false)
    {
        _ioDevice.Driver?.Pulse(Channel, value, pulse);
        ReportPulse(new DtoOutputPulse
        {
            StartedUtc = DateTime.UtcNow,
            HighDuration = pulse,
            PulseValue = value,
            Source = EventSourceContext.Current
        }, isOperatorRequest);
    }

    /// <summary>
    /// Starts a repeating high/low train at the driver and records it as repeating with PulseValue
    /// 1.
    /// </summary>
    public void Pulse(TimeSpan high, TimeSpan low, bool isOperatorRequest = false)
    {
        _ioDevice.Driver?.PulseTrain(Channel, high, low);
        ReportPulse(new DtoOutputPulse
        {
            Repeating = true,
            StartedUtc = DateTime.UtcNow,
            HighDuration = high,
            LowDuration = low,
            PulseValue = 1,
            Source = EventSourceContext.Current
        }, isOperatorRequest);
    }

    /// <summary>
    /// The pulse is stored on the data point before the action carrying the pulse, the Ids and the
    /// channel path is queued.
    /// </summary>
    private void ReportPulse(DtoOutputPulse pulse, bool isOperatorRequest)
    {
        DataPointManager.Instance.SetOutputPulse(Id, pulse);
        var da = new DispatchableAction(nameof(ActionType.OutputActivity), ActionType.OutputActivity)
        {
            IsOperatorRequest = isOperatorRequest
        };
        da.AddAttribute(BuiltInAttributeKeys.Value, pulse);
        da.AddAttribute(BuiltInAttributeKeys.Id, Id);
        da.AddAttribute(BuiltInAttributeKeys.DeviceId, _ioDevice.Id);
        da.AddAttribute(BuiltInAttributeKeys.ChannelPath, Channel.GetFullName(_ioDevice.Id));
        ActionDispatcher.Instance.EnqueueAction(da);
    }

    /// <summary>
    /// Queues a CommandState action with the command type, value and channel path; the Text
    /// attribute is added only when an error is given.
    /// </summary>
    private void ReportCommand(CommandType type, int value, string? error = null, bool isOperatorRequest = false)
    {
        var da = new DispatchableAction(nameof(ActionType.OutputActivity), ActionType.CommandState)
        {
            IsOperatorRequest = isOperatorRequest
        };
        da.AddAttribute(BuiltInAttributeKeys.Id, Id);
        da.AddAttribute(BuiltInAttributeKeys.DeviceId, _ioDevice.Id);
        da.AddAttribute(BuiltInAttributeKeys.CommandType, type);
        da.AddAttribute(BuiltInAttributeKeys.ChannelPath, Channel.GetFullName(_ioDevice.Id));
        da.AddAttribute(BuiltInAttributeKeys.Value, value);
        if (error != null)
        {
            da.AddAttribute(BuiltInAttributeKeys.Text, error);
        }
        ActionDispatcher.Instance.EnqueueAction(da);
    }

    /// <summary>
    /// The cast requires a boxed int. With Invert set, the readback is flipped before comparing,
    /// and only a change is republished; _desiredValue is untouched, so a reconnect resends the
    /// commanded level.
    /// </summary>
    internal override void SetActualValue(object value)
    {
        var intValue = (int)value;
        if (Invert)
        {
            intValue = intValue == 0 ? 1 : 0;
        }

        if (intValue != _actualValue)
        {
            _actualValue = intValue;
            DispatchState();
        }
    }

    /// <summary>
    /// Writes the logical off level: 0, or 1 when inverted.
    /// </summary>
    internal override void SetDefaultValue()
    {
        SetOutput(GetDigitalValue(0));
    }

    /// <summary>
    /// Taking the lock waits for any command in progress to finish before the flag is set and the
    /// pulse record cleared.
    /// </summary>
    internal override void Stop()
    {
        lock (_outputGate)
        {
            _stopped = true;
            DataPointManager.Instance.SetOutputPulse(Id, null);
        }
    }
}

/// <summary>
/// Holds the owning device, through whose Driver every write goes, and gives no-op defaults for the
/// hooks that only some outputs override.
/// </summary>
internal abstract class OutputBase : ChannelBase, ICommandSubscriber
{
    protected readonly IoDeviceBase _ioDevice;

    public OutputBase(IoDeviceBase ioDevice, string id, DeviceChannel channel) : base(id, channel)
    {
        _ioDevice = ioDevice;
    }

    public void DispatchState()
    {
        DispatchState(suppressValueLog: false);
    }

    /// <summary>
    /// Publishes the subclass's Value under this output's Id; command-driven writes pass true here
    /// because ReportCommand reports them separately.
    /// </summary>
    protected void DispatchState(bool suppressValueLog)
    {
        DataPointManager.Instance.SetDataPointValue(Id, Value, immediateValueLog: false, suppressValueLog: suppressValueLog);
    }

    public abstract void HandleCommand(DispatchableCommand command);

    public virtual void SendDesiredState()
    {
    }

    internal virtual void SetActualValue(object value)
    {
    }

    internal virtual void SetDefaultValue()
    {
    }

    internal virtual void Stop()
    {
    }
}
