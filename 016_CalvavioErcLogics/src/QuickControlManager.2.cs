/*
 * Runs configured quick controls, either when invoked through actions sent to the manager's Id or
 * when their hardware conditions become true. Start builds one QuickControlRuntime per configured
 * control and subscribes to the manager Id and to every object id that a hardware-condition
 * control watches. Start also records each runtime's current condition state, and Stop undoes the
 * subscriptions. A StateUpdated action from a watched object fires a runtime only when its
 * conditions change from unsatisfied to all satisfied. Execute checks availability for the current
 * game state, then either notifies the game host or resolves a lock or switch action for the
 * target component and hands it over.
 */
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcControl.Dispatcher;
using Serilog;
using System.Linq;

namespace Calvavio.ErcLogics
{
    internal sealed class QuickControlManager : IActionSubscriber
    {
        private static QuickControlManager _instance;

        /// <summary>
        /// Created on first access and reused afterwards.
        /// </summary>
        internal static QuickControlManager Instance =>
            _instance ??= new QuickControlManager();

        public string Id => "QuickControlManager";
        public SubscriberPriority Priority => SubscriberPriority.High;

        /// <summary>
        /// Keyed by control id with the default comparer, so ids are case-sensitive.
        /// </summary>
        private readonly Dictionary<string, QuickControlRuntime> _controls = new();
        /// <summary>
        /// Kept so that Stop unsubscribes exactly the object ids Start subscribed.
        /// </summary>
        private readonly HashSet<string> _hardwareSubscriptions = new();

        private QuickControlManager()
        {
        }

        /// <summary>
        /// Previous state is cleared first. A blank or duplicate id throws before any subscription
        /// is made, leaving the controls added up to that point in the dictionary.
        /// </summary>
        internal void Start(LogicConfiguration configuration)
        {
            _controls.Clear();
            _hardwareSubscriptions.Clear();

            foreach (CfgQuickControl configuredControl in configuration.QuickControls ??
                [])
            {
                if (string.IsNullOrWhiteSpace(configuredControl.Id))
                {
                    throw new LogicException("Quick Control Id cannot be empty.");
                }

                var runtime = new QuickControlRuntime(configuredControl);

                if (!_controls.TryAdd(configuredControl.Id, runtime))
                {
                    throw new LogicException("Duplicate Quick Control Id in configuration: " + configuredControl.Id);
                }

                if (runtime.IsHardwareCondition)
                {
                    foreach (string objectId in runtime.WatchedObjectIds)
                    {
                        if (!string.IsNullOrWhiteSpace(objectId))
                        {
                            _hardwareSubscriptions.Add(objectId);
                        }
                    }

                    // Records the condition state at start, so a condition that is already true
                    // does not fire on the first state update.
                    runtime.Initialize();
                }
            }

            ActionDispatcher.Instance.Subscribe(Id, this);

            // The set holds each watched object id once even when several controls watch it, so
            // each id is subscribed a single time.
            foreach (string objectId in _hardwareSubscriptions)
            {
                ActionDispatcher.Instance.Subscribe(objectId, this);
            }
        }

        internal void Stop()
        {
            ActionDispatcher.Instance.Unsubscribe(Id, this);

            foreach (string objectId in _hardwareSubscriptions)
            {
                ActionDispatcher.Instance.Unsubscribe(objectId, this);
            }

            _hardwareSubscriptions.Clear();
            _controls.Clear();
        }

        /// <summary>
        /// Actions on the manager's own Id are invocations; all other actions come from subscribed
        /// hardware objects and matter only as StateUpdated.
        /// </summary>
        public void HandleAction(DispatchableAction action)
        {
            if (action.ObjectId == Id)
            {
                HandleInvokeAction(action);
                return;
            }

            if (action.ActionType != ActionType.StateUpdated)
            {
                return;
            }

            foreach (QuickControlRuntime runtime in _controls.Values)
            {
                // Short-circuiting means ObserveConditions, and so the stored previous state, runs
                // only for runtimes that watch the updated object.
                if (runtime.IsHardwareCondition && runtime.Watches(action.ObjectId) && runtime.ObserveConditions())
                {
                    Execute(runtime);
                }
            }
        }

        private void HandleInvokeAction(DispatchableAction action)
        {
            // An invocation must be TaskActionInvoke and carry a non-blank QuickControlId
            // attribute.
            if (action.ActionType != ActionType.TaskActionInvoke ||
                !action.TryGetAttribute("QuickControlId", out string quickControlId) ||
                string.IsNullOrWhiteSpace(quickControlId))
            {
                Log.Warning("Invalid Quick Control invocation received.");
                return;
            }

            if (!_controls.TryGetValue(quickControlId, out QuickControlRuntime runtime))
            {
                LogicLogger.LogError("Quick Control", "Quick Control not found: " + quickControlId);
                return;
            }

            Execute(runtime);
        }

        private static void Execute(QuickControlRuntime runtime)
        {
            CfgQuickControl configuration = runtime.Configuration;

            // Availability depends on whether a game is running; each control configures both
            // cases separately.
            bool available = GameController.Instance.GameIsRunning
                ? configuration.AvailableWhenGameRunning
                : configuration.AvailableWhenGameStopped;

            if (!available)
            {
                Log.Information(
                    "Quick Control ignored because it is unavailable in the current game state. Id: {QuickControlId}",
                    configuration.Id);
                return;
            }

            CfgQuickControlCommand command = configuration.Command;

            if (command == null)
            {
                LogicLogger.LogError(
                    "Quick Control",
                    "Command is not configured. Quick Control: " + configuration.Id);
                return;
            }

            // Game-host commands touch no component; they only notify with the control's id after
            // IsValidGameHostCommand passes.
            if (command.CommandType == QuickControlCommandType.GameHost)
            {
                if (!IsValidGameHostCommand(command))
                {
                    LogicLogger.LogError(
                        "Quick Control",
                        "Game Host function is not configured. Quick Control: " + configuration.Id);
                    return;
                }

                LogicLogger.LogGameInfo(
                    "Quick Control",
                    $"Execute: {configuration.Name}, Game Host function: {command.GameHostControl}");

                LogicMaster.Instance.EventNotifier.NotifyGameHostQuickControl(configuration.Id);

                return;
            }

            if (string.IsNullOrWhiteSpace(command.TargetId))
            {
                LogicLogger.LogError("Quick Control", "Target is not configured. Quick Control: " + configuration.Id);
                return;
            }

            LogicComponent target = LogicComponentManager.Instance.GetLogicComponent(command.TargetId);

            if (target == null)
            {
                LogicLogger.LogError(
                    "Quick Control",
                    "Target not found. Quick Control: " + configuration.Id + ", Target: " + command.TargetId);
                return;
            }

            // Toggle needs the target's current IsOn, so it is read at execution time.
            ActionType action = ResolveActionType(command.Function, target.PresentationType, target.IsOn);

            if (action == ActionType.Unspecified)
            {
                LogicLogger.LogError(
                    "Quick Control",
                    $"Function is not valid for target. Quick Control: {configuration.Id}, Target: {command.TargetId}, Function: {command.Function}");
                return;
            }

            // A temporary unlock resolves to the same action as Unlock; the difference is the
            // relock duration passed below.
            bool temporaryUnlock = command.Function == QuickControlFunction.TemporaryUnlock;

            // Requires a target that supports temporary unlocking and a duration above zero
            // seconds.
            if (temporaryUnlock && (!target.CanUnlockTemporarily || command.UnlockDurationSeconds <= 0))
            {
                LogicLogger.LogError(
                    "Quick Control",
                    "Temporary unlock requires a lock that Core can relock and a positive duration. Quick Control: " +
                    configuration.Id + ", Target: " + command.TargetId);
                return;
            }

            LogicLogger.LogGameInfo(
                "Quick Control",
                $"Execute: {configuration.Name}, Target: {target.Title}, Function: {command.Function}");

            // The action carries no attributes; the duration is passed as the third argument and
            // is null for every function except TemporaryUnlock.
            DispatchableAction dispatchable = new("VisualTaskManager", action);

            target.HandleTaskAction(
                dispatchable,
                null,
                temporaryUnlock ? TimeSpan.FromSeconds(command.UnlockDurationSeconds) : null);
        }

        /// <summary>
        /// Maps a function onto the target's presentation type; any pair not listed yields
        /// Unspecified, e.g. Unlock on a momentary switch. Example: Toggle on a BistableSwitch
        /// whose IsOn is true gives TaskActionOff, and on a Lock whose IsOn is true gives
        /// TaskActionUnlock.
        /// </summary>
        internal static ActionType ResolveActionType(QuickControlFunction function,
            PresentationType targetType, bool targetIsOn)
        {
            return (function, targetType) switch
            {
                (QuickControlFunction.LockMomentarily, PresentationType.Lock) => ActionType.TaskActionLock,
                (QuickControlFunction.Unlock, PresentationType.Lock) => ActionType.TaskActionUnlock,
                (QuickControlFunction.TemporaryUnlock, PresentationType.Lock) => ActionType.TaskActionUnlock,
                (QuickControlFunction.Toggle, PresentationType.Lock) => targetIsOn
                    ? ActionType.TaskActionUnlock
                    : ActionType.TaskActionLock,
                (QuickControlFunction.On, PresentationType.BistableSwitch) => ActionType.TaskActionOn,
                (QuickControlFunction.Off, PresentationType.BistableSwitch) => ActionType.TaskActionOff,
                (QuickControlFunction.Toggle, PresentationType.BistableSwitch) => targetIsOn
                    ? ActionType.TaskActionOff
                    : ActionType.TaskActionOn,
                (QuickControlFunction.Activate, PresentationType.MomentarySwitch) => ActionType.TaskActionActivate,
                (QuickControlFunction.Deactivate, PresentationType.MomentarySwitch) => ActionType.TaskActionDeactivate,
                _ => ActionType.Unspecified
            };
        }

        /// <summary>
        /// ShowHint additionally needs a non-blank HintId; every other game-host control only needs
        /// to be specified.
        /// </summary>
        internal static bool IsValidGameHostCommand(CfgQuickControlCommand command)
        {
            return command is not null &&
                command.CommandType == QuickControlCommandType.GameHost &&
                command.GameHostControl != GameHostControl.Unspecified &&
                (command.GameHostControl != GameHostControl.ShowHint ||
                    !string.IsNullOrWhiteSpace(command.HintId));
        }
    }

    /// <summary>
    /// Holds one control's configuration, its conditions and the last observed satisfied state,
    /// which is used for edge detection.
    /// </summary>
    internal sealed class QuickControlRuntime
    {
        private readonly Condition[] _conditions;
        private bool _wasSatisfied;

        internal QuickControlRuntime(CfgQuickControl configuration)
        {
            Configuration = configuration;
            // A control without a trigger or without conditions gets an empty array and so is
            // never satisfied.
            _conditions = [.. (configuration.Trigger?.Conditions ?? [])
                .Select(condition => new Condition(condition))];
        }

        internal CfgQuickControl Configuration { get; }

        internal bool IsHardwareCondition =>
            Configuration.Trigger?.TriggerType == QuickControlTriggerType.HardwareCondition;

        /// <summary>
        /// Ids may be null or blank; Start filters those out before subscribing.
        /// </summary>
        internal IEnumerable<string> WatchedObjectIds =>
            _conditions.Select(condition => condition.ObjectId).Distinct();

        internal bool Watches(string objectId) =>
            _conditions.Any(condition => condition.ObjectId == objectId);

        internal void Initialize()
        {
            _wasSatisfied = AreConditionsSatisfied();
        }

        internal bool ObserveConditions() =>
            Observe(AreConditionsSatisfied());

        /// <summary>
        /// Returns true only on a rising edge: the inputs false, true, true, false, true fire on
        /// the second and fifth calls.
        /// </summary>
        internal bool Observe(bool isSatisfied)
        {
            bool shouldFire = isSatisfied && !_wasSatisfied;
            _wasSatisfied = isSatisfied;
            return shouldFire;
        }

        private bool AreConditionsSatisfied()
        {
            // An empty condition list counts as unsatisfied rather than trivially true.
            return _conditions.Length > 0 && _conditions.All(condition => condition.IsSolved);
        }
    }
}
