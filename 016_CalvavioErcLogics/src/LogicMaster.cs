/*
 * Starts and stops the room's logic services and routes the operator microphone. LogicMaster is a
 * singleton created on first read of Instance. Init stores the host's notifier, data point
 * manager, message router and override callbacks. StartLogics then starts a fixed set of singleton
 * managers, plus game-only or non-game services depending on the project type. StopLogics stops
 * that set again. Both throw while ActionDispatcher is running. MicrophoneControl keeps at most
 * one open route, tied to an owner and a press id, and ducks other audio outputs until the route
 * closes.
 */
using System.Threading.Channels;
using Calvavio.ErcControl;
using Calvavio.ErcControl.Dispatcher;
using Calvavio.ErcControl.Lighting;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcLogics;

public class LogicMaster
{
    internal Action? OnGameReset { get; private set; }
    /// <summary>
    /// Non-null only between a Game-type StartLogics and the next StopLogics, which stops it and
    /// clears it.
    /// </summary>
    internal EmergencyControlManager? EmergencyControls { get; private set; }

    private IEventNotifier? _eventNotifier;

    /// <summary>
    /// True while the core runs without a valid licence; set by the licence check.
    /// </summary>
    public bool DemoMode { get; private set; }

    public void SetDemoMode(bool demoMode)
    {
        if (DemoMode == demoMode) return;
        DemoMode = demoMode;
        Serilog.Log.Information("Logics demo mode: {DemoMode}", demoMode);
    }

    public bool LogicsStarted
    {
        get
        {
            return _logicsStarted;
        }
    }
    public IEventNotifier? EventNotifier
    {
        get
        {
            return _eventNotifier;
        }
    }
    private IDataPointManager? _dataPointManager;
    public IDataPointManager? DataPointManager
    {
        get
        {
            return _dataPointManager;
        }
    }
    private IMqttMessageRouter? _mqttMessageRouter;
    public IMqttMessageRouter? MqttMessageRouter
    {
        get
        {
            return _mqttMessageRouter;
        }
    }
    private Action<string, LightingOverrideValue>? _applyRoomLightOverride;
    private Action<string, Guid?>? _applyRoomSceneOverride;
    private Action<bool>? _applyAudioMuteOverride;
    /// <summary>
    /// Recorded by StartLogics so that StopLogics picks the same branch (game services or
    /// MqttMessageHandler) when tearing down.
    /// </summary>
    private ProjectType _projectType;
    private bool _logicsStarted;
    private static LogicMaster? _instance;
    private LogicMaster()
    {
    }

    public static LogicMaster Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = new LogicMaster();
            }

            return _instance;
        }
    }

    /// <summary>
    /// Only stores references, and a second call replaces them. The three override callbacks reach
    /// EmergencyControlManager only when StartLogics builds it, so they must be set before that
    /// call to take effect.
    /// </summary>
    public void Init(IEventNotifier notifier, IDataPointManager dataPointManager, IMqttMessageRouter mqttMessageRouter, Action<string, LightingOverrideValue>? applyRoomLightOverride = null, Action<bool>? applyAudioMuteOverride = null, Action<string, Guid?>? applyRoomSceneOverride = null, Action? onGameReset = null)
    {
        _eventNotifier = notifier;
        _dataPointManager = dataPointManager;
        _mqttMessageRouter = mqttMessageRouter;
        _applyRoomLightOverride = applyRoomLightOverride;
        _applyRoomSceneOverride = applyRoomSceneOverride;
        _applyAudioMuteOverride = applyAudioMuteOverride;
        OnGameReset = onGameReset;
    }

    public void StartLogics(LogicConfiguration logicConfiguration, ProjectType projectType, string? logDirectory = null, string? roomName = null, bool production = false, ResourceConfiguration? resources = null)
    {
        // Checked before anything is started or stopped, so a throw here leaves the current state
        // untouched.
        if (ActionDispatcher.Instance.Running)
        {
            throw new LogicException("Cannot start logics when action dispatcher is enabled");
        }

        // Stops any running set first. That leaves _logicsStarted false, so the block below runs
        // on every call that gets past the dispatcher check.
        StopLogics();
        
        if (!_logicsStarted)
        {
            _logicsStarted = true;
            _projectType = projectType;

            LogicLogger.Instance.Start(logDirectory, roomName, production);
            CommandSequenceManager.Instance.Start(logicConfiguration);
            LogicComponentManager.Instance.Start(logicConfiguration);
            RfidLibrary.Instance.Start(logicConfiguration);
            // Game projects get script agents, defaults, the game controller and a fresh
            // EmergencyControlManager. Other projects instead get MqttMessageHandler, which
            // subscribes to ActionDispatcher to receive bus commands.
            if (_projectType == ProjectType.Full)
            {
                ScriptAgentManager.Instance.Start();
                DefaultsManager.Instance.Start(logicConfiguration);
                GameController.Instance.Start(logicConfiguration, resources);
                // A new instance per start, given the resources and the override callbacks
                // captured in Init.
                EmergencyControls = new EmergencyControlManager(logicConfiguration, resources, _applyRoomLightOverride, _applyAudioMuteOverride, _applyRoomSceneOverride);
                EmergencyControls.Start();
            }
            else
            {
                MqttMessageHandler.Instance.Start();
            }
            ActualValueStore.Instance.Start();
            
            QuickControlManager.Instance.Start(logicConfiguration);
        }
    }

    public void StopEffectSequences()
    {
        CommandSequenceManager.Instance.Reset();
    }

    public bool HasEffectSequence(string id)
    {
        return CommandSequenceManager.Instance.HasSequence(id);
    }

    /// <summary>
    /// Does nothing when logics are not started, but still throws while the dispatcher runs, even
    /// in that case. StartLogics relies on it for restarts.
    /// </summary>
    public void StopLogics()
    {
        if (ActionDispatcher.Instance.Running)
        {
            throw new LogicException("Cannot stop logics when action dispatcher is enabled");
        }

        if (_logicsStarted)
        {
            _logicsStarted = false;

            // Emergency and quick controls are stopped before the shared managers. The logger and
            // actual value store are stopped last.
            EmergencyControls?.Stop();
            EmergencyControls = null;
            QuickControlManager.Instance.Stop();

            CommandSequenceManager.Instance.Stop();
            LogicComponentManager.Instance.Stop();
            RfidLibrary.Instance.Stop();
            if (_projectType == ProjectType.Full)
            {
                ScriptAgentManager.Instance.Stop();
                GameController.Instance.Stop();
                DefaultsManager.Instance.Stop();
            }
            else
            {
                MqttMessageHandler.Instance.Stop();
            }
            LogicLogger.Instance.Stop();
            ActualValueStore.Instance.Stop();
        }
    }
}

/// <summary>
/// Holds one microphone route at a time. Open sets it and ducks outputs, and Close undoes both.
/// Release, Disconnect and UpdateGroups decide when Close runs.
/// </summary>
internal sealed class MicrophoneControl(LogicConfiguration configuration, ResourceConfiguration? resources = null)
{
    private readonly LogicConfiguration _configuration = configuration;
    private readonly ResourceConfiguration? _resources = resources;
    /// <summary>
    /// The open destination, or null when no route is open. Open refuses while it is set.
    /// </summary>
    private CfgMicrophoneDestination? _active;
    private string? _owner;
    private string? _pressId;
    /// <summary>
    /// Computed once in Open and reused by Close. Restoring the ducking to 0 therefore hits exactly
    /// the objects that were lowered.
    /// </summary>
    private string[] _duckedObjectIds = [];

    public string? ActiveDestinationId => _active?.Id;

    /// <summary>
    /// Returns silently when a route is already open, no microphone input id is configured, or
    /// nothing subscribes to that input. It also returns when no usable destination is found or the
    /// destination's group is not activated.
    /// </summary>
    public void Open(string owner, string pressId, string? destinationId, DtoPresentationGroupState[] groups)
    {
        if (_active != null ||
            string.IsNullOrWhiteSpace(_configuration.MicrophoneAudioInputId) ||
            !CommandDispatcher.Instance.HasSubscribers(_configuration.MicrophoneAudioInputId))
        {
            return;
        }
        var destinations = (_configuration.MicrophoneDestinations ?? Array.Empty<CfgMicrophoneDestination>())
            .Where(item => !string.IsNullOrWhiteSpace(item.Id) && !string.IsNullOrWhiteSpace(item.AudioPlayerChannel))
            .ToArray();

        // A null destinationId means "follow the room": the destination is chosen from the most
        // recently activated group. Otherwise the id must match a destination that has both an Id
        // and a channel.
        CfgMicrophoneDestination? destination = destinationId == null
            ? SelectForLastActivatedGroup(destinations, groups)
            : destinations.FirstOrDefault(item => item.Id == destinationId);
        if (destination == null || !IsAvailable(destination, groups))
        {
            return;
        }
        _duckedObjectIds = GetDuckingTargets(destination);

        CfgMicrophoneStartSound? sound = _configuration.MicrophoneStartSound;
        // Without a start sound, the channel opens at once. With one, the input plays the file and
        // opens the microphone after the clamped delay.
        if (string.IsNullOrWhiteSpace(sound?.AudioFile))
        {
            DispatchMicrophone(CommandType.SimpleAudioOpenChannel, destination.AudioPlayerChannel);
        }
        else
        {
            DispatchMicrophone(CommandType.SimpleAudioPlayWithDelayedMicrophone, destination.AudioPlayerChannel, sound);
        }
        // Converts a percentage to a fraction. For example, DuckingLevel 40 gives 0.4, 150 gives
        // 1.0 and -5 gives 0.
        SetMicrophoneDucking(Math.Clamp(destination.DuckingLevel, 0, 100) / 100d);
        FinalizeCommands();
        // State is stored only after the commands go out. Any early return above leaves no route
        // open and no owner recorded.
        _active = destination;
        _owner = owner;
        _pressId = pressId;
    }

    /// <summary>
    /// Takes the activated group with a non-empty id and the highest ActivationOrder, and needs
    /// exactly one destination in that group. Take(2) is enough to spot a tie. Example: A (order 1)
    /// and B (order 3) are both activated, so B is chosen; two destinations in B yield null.
    /// </summary>
    internal static CfgMicrophoneDestination? SelectForLastActivatedGroup(CfgMicrophoneDestination[] destinations, DtoPresentationGroupState[] groups)
    {
        var latestGroup = groups
            .Where(group => !string.IsNullOrEmpty(group.GroupId) && group.State == PresentationGroupState.Active)
            .MaxBy(group => group.ActivationOrder);
        if (latestGroup == null)
        {
            return null;
        }
        var candidates = destinations.Where(item => item.GroupId == latestGroup.GroupId).Take(2).ToArray();
        if (candidates.Length != 1)
        {
            return null;
        }

        return candidates[0];
    }

    internal static bool IsAvailable(CfgMicrophoneDestination destination, DtoPresentationGroupState[] groups)
    {
        // Destinations without a GroupId are always available. Grouped ones need their group
        // present and Activated.
        return string.IsNullOrEmpty(destination.GroupId) || groups.Any(group => group.GroupId == destination.GroupId && group.State == PresentationGroupState.Active);
    }

    /// <summary>
    /// Both values must match, so a release from an older press or another owner leaves the route
    /// open.
    /// </summary>
    public void Release(string owner, string pressId)
    {
        if (_owner == owner && _pressId == pressId)
        {
            Close();
        }
    }

    /// <summary>
    /// Matches on owner alone and closes whatever that owner opened.
    /// </summary>
    public void Disconnect(string owner)
    {
        if (_owner == owner)
        {
            Close();
        }
    }

    public void UpdateGroups(DtoPresentationGroupState[] groups)
    {
        // Closes the route once its destination's group is no longer activated.
        if (_active != null && !IsAvailable(_active, groups))
        {
            Close();
        }
    }

    /// <summary>
    /// No-op when nothing is open. Otherwise it closes the channel, sets every ducked object back
    /// to 0 and finalizes, then clears all route state.
    /// </summary>
    public void Close()
    {
        if (_active == null)
        {
            return;
        }
        DispatchMicrophone(CommandType.SimpleAudioCloseChannel);
        SetMicrophoneDucking(0);
        FinalizeCommands();
        _duckedObjectIds = [];
        _active = null;
        _owner = _pressId = null;
    }

    /// <summary>
    /// Returns nothing to duck when the level is not positive, no ducking ids are set, no external
    /// objects exist, or the microphone input object has no device. Kept targets are configured
    /// AudioOutput objects on an AudioAmplifierBox with a matching AudioOutput channel. The channel
    /// on the microphone's own box named like the destination channel is skipped, so the
    /// destination itself is never ducked.
    /// </summary>
    private string[] GetDuckingTargets(CfgMicrophoneDestination destination)
    {
        if (destination.DuckingLevel <= 0 ||
            destination.DuckingObjectIds is not { Length: > 0 } ||
            _resources?.ExternalObjects is null)
        {
            return [];
        }

        var input = _resources.ExternalObjects.FirstOrDefault(item =>
            item.Id == _configuration.MicrophoneAudioInputId &&
            item.ObjectType == SmartObjectType.AudioInput);
        if (string.IsNullOrEmpty(input?.DeviceId))
        {
            return [];
        }
        // Keyed by device id with ordinal comparison, so two devices sharing an id would make
        // ToDictionary throw.
        var audioBoxes = (_resources.Devices ?? [])
            .Where(device => device.Type == Calvavio.ErcPrimitives.Types.DeviceType.CalvavioAudioBox)
            .ToDictionary(device => device.Id, StringComparer.Ordinal);
        // Ordinal, so ids must match the configuration exactly, including case.
        var targets = new HashSet<string>(destination.DuckingObjectIds, StringComparer.Ordinal);
        return _resources.ExternalObjects
            .Where(item =>
                targets.Contains(item.Id) &&
                item.ObjectType == SmartObjectType.AudioOutput &&
                !string.IsNullOrEmpty(item.DeviceId) &&
                audioBoxes.TryGetValue(item.DeviceId, out var box) &&
                (box.Channels ?? []).Any(channel =>
                    channel.Id == item.ChannelId &&
                    channel.ExternalObjectType == SmartObjectType.AudioOutput &&
                    (box.Id != input.DeviceId || channel.ExternalObjectName != destination.AudioPlayerChannel)))
            .Select(item => item.Id)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Sends one Ducking command per stored target, with the level as a 0 to 1 fraction. An empty
    /// target list sends nothing.
    /// </summary>
    private void SetMicrophoneDucking(double level)
    {
        foreach (string id in _duckedObjectIds)
        {
            DispatchableCommand command = new(id, CommandType.Ducking) { IsOperatorRequest = true };
            command.AddAttribute(nameof(ICommandAttributes.Ducking.Level), level);
            CommandDispatcher.Instance.DispatchCommand(command);
        }
    }

    /// <summary>
    /// Every command goes to the microphone input object and is marked as an operator request. The
    /// channel and start sound attributes are added only when given, and the delay passes through
    /// ClampDelay.
    /// </summary>
    private void DispatchMicrophone(CommandType commandType, string? channel = null, CfgMicrophoneStartSound? startSound = null)
    {
        DispatchableCommand command = new(_configuration.MicrophoneAudioInputId!, commandType) { IsOperatorRequest = true };
        command.AddAttribute(nameof(ICommandAttributes.SimpleAudioMicrophone.OperatorMicrophone), true);
        if (channel != null)
        {
            command.AddAttribute("AudioPlayerChannel", channel);
        }
        if (startSound != null)
        {
            command.AddAttribute(nameof(ICommandAttributes.SimpleAudio.MediaFile), startSound.AudioFile);
            command.AddAttribute("MicrophoneOpenDelay", CfgMicrophoneStartSound.ClampDelay(startSound.OpenDelayMilliseconds));
        }
        CommandDispatcher.Instance.DispatchCommand(command);
    }

    /// <summary>
    /// Sent after each batch of microphone and ducking commands, both in Open and in Close.
    /// </summary>
    private static void FinalizeCommands()
    {
        CommandDispatcher.Instance.DispatchCommand(new DispatchableCommand("CommandSequence", CommandType.FinalizeSubscribedCommands));
    }
}
