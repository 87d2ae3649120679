/*
 * Runs the configured quick controls. Start builds one runtime per control, keyed by Id. It
 * subscribes to the dispatcher under "QuickControlManager" for direct invocations, and under every
 * object watched by condition-triggered controls. HandleAction sends invocations to the named
 * control. For logic updates on watched objects, it runs a control when its conditions become met
 * and releases a held microphone when they stop being met. Execute checks the game state, then
 * either runs a game host function or turns the configured function into an action on a target
 * logic component. Stop removes the same subscriptions and clears the controls.
 */
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcControl.Dispatcher;
using Serilog;

namespace Calvavio.ErcLogics;

internal sealed class QuickControlManager : IActionSubscriber
{
    private static QuickControlManager? _instance;
    internal static QuickControlManager Instance => _instance ??= new QuickControlManager();
    public string Id => "QuickControlManager";
    public SubscriberPriority Priority => SubscriberPriority.Low;

    private readonly Dictionary<string, QuickControlRuntime> _controls = new();
    /// <summary>
    /// Holds the object Ids that Start subscribed to, so Stop can unsubscribe exactly those.
    /// </summary>
    private readonly HashSet<string> _hardwareSubscriptions = new();

    private QuickControlManager() { }

    internal void Start(LogicConfiguration configuration)
    {
        // Start clears earlier controls first; a duplicate or blank Id throws after the earlier
        // controls are already added.
        _controls.Clear();
        _hardwareSubscriptions.Clear();
        foreach (var configuration_control in configuration.QuickControls ?? [])
        {
            if (string.IsNullOrWhiteSpace(configuration_control.Id))
                throw new LogicException("Quick Control Id cannot be empty.");
            var control = new QuickControlRuntime(configuration_control);
            if (!_controls.TryAdd(configuration_control.Id, control))
                throw new LogicException("Duplicate Quick Control Id in configuration: " + configuration_control.Id);
            // Controls without a condition trigger skip Initialize, so their ConditionsSatisfied
            // stays false.
            if (!control.IsHardwareCondition) continue;
            foreach (var objectId in control.WatchedObjectIds)
                if (!string.IsNullOrWhiteSpace(objectId))
                    _hardwareSubscriptions.Add(objectId);
            // Records the current state as the baseline, so conditions already met at start do not
            // fire until they turn false and then true again.
            control.Initialize();
        }
        ActionDispatcher.Instance.Subscribe("QuickControlManager", this);
        foreach (var objectId in _hardwareSubscriptions)
            ActionDispatcher.Instance.Subscribe(objectId, this);
    }

    internal void Stop()
    {
        ActionDispatcher.Instance.Unsubscribe("QuickControlManager", this);
        foreach (var objectId in _hardwareSubscriptions)
            ActionDispatcher.Instance.Unsubscribe(objectId, this);
        _hardwareSubscriptions.Clear();
        _controls.Clear();
    }

    public void HandleAction(DispatchableAction action)
    {
        if (action.ObjectId == "QuickControlManager")
        {
            HandleInvokeAction(action);
            return;
        }
        // Watched objects only matter through ValueChanged actions; other action types from them
        // are ignored.
        if (action.ActionType != ActionType.ValueChanged) return;
        foreach (var control in _controls.Values)
        {
            if (!control.IsHardwareCondition || !control.Watches(action.ObjectId)) continue;
            var previouslySatisfied = control.ConditionsSatisfied;
            // ObserveConditions updates the stored state and returns true only when the conditions
            // go from unmet to met.
            if (control.ObserveConditions()) Execute(control);
            else if (previouslySatisfied && !control.ConditionsSatisfied)
            {
                var command = control.Configuration.Command;
                if (command?.IsMicrophoneHold == true && command.GameHostControl != GameHostControl.Microphone)
                    GameController.SetMicrophone(control.Configuration.Id, control.Configuration.Id, null, false);
            }
        }
    }

    private void HandleInvokeAction(DispatchableAction action)
    {
        // An invocation needs the InvokeQuickControl type and a non-blank QuickControlId
        // attribute.
        if (action.ActionType != ActionType.InvokeQuickControl ||
            !action.TryGetAttribute("QuickControlId", out string? quickControlId) ||
            string.IsNullOrWhiteSpace(quickControlId))
        {
            Log.Warning("Invalid Quick Control invocation received.");
            return;
        }
        if (!_controls.TryGetValue(quickControlId, out var runtime))
        {
            LogicLogger.LogError("Quick Control", "Quick Control not found: " + quickControlId);
            return;
        }
        Execute(runtime);
    }

    private static void Execute(QuickControlRuntime runtime)
    {
        var configuration = runtime.Configuration;
        var gameRunning = GameController.Instance.GameIsRunning;
        // The flag that applies depends on whether the game is running; e.g. a control with only
        // AvailableWhenGameStopped does nothing during a game.
        if (!(gameRunning ? configuration.AvailableWhenGameRunning : configuration.AvailableWhenGameStopped))
        {
            Log.Information("Quick Control ignored because it is unavailable in the current game state. Id: {QuickControlId}", configuration.Id);
            return;
        }
        var command = configuration.Command;
        if (command == null)
        {
            LogicLogger.LogError("Quick Control", "Command is not configured. Quick Control: " + configuration.Id);
            return;
        }

        if (command.CommandType == QuickControlCommandType.GameHost)
        {
            if (!IsValidGameHostCommand(command))
            {
                LogicLogger.LogError("Quick Control", "Game Host function is not configured. Quick Control: " + configuration.Id);
                return;
            }
            if (command.IsMicrophoneHold)
            {
                // A hold only starts while the hardware conditions are met, so a direct invocation
                // of a hold command returns without any effect.
                if (command.GameHostControl != GameHostControl.Microphone && runtime.IsHardwareCondition && runtime.ConditionsSatisfied &&
                    (command.GameHostControl == GameHostControl.HoldSelectedMicrophoneRouting || !string.IsNullOrEmpty(command.MicrophoneDestinationId)))
                    GameController.SetMicrophone(configuration.Id, configuration.Id, command.MicrophoneDestinationId, true);
                return;
            }
            // CancelMicrophone clears every microphone Id, and StartMicrophone gives only the
            // control Id as owner. Neither is tied to a hold.
            if (command.GameHostControl == GameHostControl.CancelMicrophone) GameController.SetMicrophone(null, null, null, false);
            else if (command.GameHostControl == GameHostControl.StartMicrophone) GameController.SetMicrophone(configuration.Id, null, command.MicrophoneDestinationId, true);
            else
            {
                // All other host functions, such as Hint, are passed to the event notifier with
                // the control Id.
                LogicLogger.LogGameInfo("Quick Control", $"Execute: {configuration.Name}, Game Host function: {command.GameHostControl}");
                LogicMaster.Instance.EventNotifier.NotifyGameHostQuickControl(configuration.Id);
            }
            return;
        }

        if (string.IsNullOrWhiteSpace(command.TargetId))
        {
            LogicLogger.LogError("Quick Control", "Target is not configured. Quick Control: " + configuration.Id);
            return;
        }

        var target = LogicComponentManager.Instance.GetLogicComponent(command.TargetId);
        if (target == null)
        {
            LogicLogger.LogError("Quick Control", "Target not found. Quick Control: " + configuration.Id +
                ", Target: " + command.TargetId);
            return;
        }

        // The target's current IsOn value matters only for Toggle, e.g. Toggle on a Light that is
        // on gives SwitchOff.
        var actionType = ResolveActionType(command.Function, target.PresentationType, target.IsOn);
        if (actionType == ActionType.Unknown)
        {
            LogicLogger.LogError("Quick Control", "Function is not valid for target. " +
                "Quick Control: " + configuration.Id + ", Target: " + command.TargetId +
                ", Function: " + command.Function);
            return;
        }
        var temporaryUnlock = command.Function == QuickControlFunction.UnlockTemporarily;
        // Temporary unlock is refused unless the target can relock itself and the duration is
        // above zero.
        if (temporaryUnlock && (!target.CanUnlockTemporarily || command.UnlockDurationSeconds <= 0))
        {
            LogicLogger.LogError("Quick Control", "Temporary unlock requires a lock that Core can relock and a positive duration. Quick Control: " + configuration.Id + ", Target: " + command.TargetId);
            return;
        }
        LogicLogger.LogGameInfo("Quick Control", $"Execute: {configuration.Name}, Target: {target.Title}, Function: {command.Function}");
        // The action carries "VisualTaskManager" as its object Id; a relock time is given only for
        // a temporary unlock.
        target.HandleTaskAction(new DispatchableAction(
            "VisualTaskManager",
            actionType), null, temporaryUnlock ? TimeSpan.FromSeconds(command.UnlockDurationSeconds) : null);
    }

    /// <summary>
    /// Maps a function to an action only for a matching target type; any other pair, e.g. Activate
    /// on a Light, gives Unknown and is logged as an error. On a Lock, Toggle unlocks when IsOn is
    /// true and locks otherwise; on a Light or Switch it switches off when IsOn is true.
    /// </summary>
    internal static ActionType ResolveActionType(
        QuickControlFunction function,
        PresentationType targetType,
        bool targetIsOn) => function switch
    {
        QuickControlFunction.Activate when targetType == PresentationType.Button => ActionType.OnTouched,
        QuickControlFunction.Release when targetType == PresentationType.Button => ActionType.OnReleased,
        QuickControlFunction.On when targetType is PresentationType.Light or PresentationType.Switch => ActionType.SwitchOn,
        QuickControlFunction.Off when targetType is PresentationType.Light or PresentationType.Switch => ActionType.SwitchOff,
        QuickControlFunction.Toggle when targetType is PresentationType.Light or PresentationType.Switch =>
            targetIsOn ? ActionType.SwitchOff : ActionType.SwitchOn,
        QuickControlFunction.LaunchOperation when targetType == PresentationType.Operation => ActionType.Launch,
        QuickControlFunction.CancelOperation when targetType == PresentationType.Operation => ActionType.Cancel,
        QuickControlFunction.Toggle when targetType == PresentationType.Lock =>
            targetIsOn ? ActionType.Unlock : ActionType.Lock,
        QuickControlFunction.Lock when targetType == PresentationType.Lock => ActionType.Lock,
        QuickControlFunction.Unlock when targetType == PresentationType.Lock => ActionType.Unlock,
        QuickControlFunction.UnlockTemporarily when targetType == PresentationType.Lock => ActionType.Unlock,
        _ => ActionType.Unknown
    };

    /// <summary>
    /// A game host command needs a function other than None; Hint also needs a HintId, and
    /// StartMicrophone or HoldSelectedMicrophoneRouting also need a microphone destination.
    /// </summary>
    internal static bool IsValidGameHostCommand(CfgQuickControlCommand? command) =>
        command is { CommandType: QuickControlCommandType.GameHost, GameHostControl: not GameHostControl.None } &&
        (command.GameHostControl != GameHostControl.ShowSpecificHint || !string.IsNullOrWhiteSpace(command.HintId)) &&
        (command.GameHostControl is not GameHostControl.StartMicrophone and not GameHostControl.HoldSelectedMicrophoneRouting ||
         !string.IsNullOrWhiteSpace(command.MicrophoneDestinationId));
}
