/*
 * Keeps one configured game element's lifecycle state (not ready, ready, running, completed) in
 * step with game actions, and drives its lock or switch output. The constructor builds conditions,
 * events, dependencies and an optional script agent from configuration, then subscribes to the
 * dispatcher for its output, input and condition object ids. Incoming actions reach HandleAction,
 * which re-checks the solve state while running, tracks door and switch readings, and closes
 * expired timed unlocks on system ticks. Commands enter through HandleTaskAction and fan out to
 * activation, completion, reset, lock and switch output, or launching and cancelling event
 * sequences. Every task state change updates the system-tick subscription, raises the static
 * TaskStateChanged event and pushes a status snapshot to the notifier.
 */
using Jint.Native.Object;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcControl;
using Calvavio.ErcControl.Dispatcher;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace Calvavio.ErcLogics
{
    /// <summary>
    /// Built from one configuration entry and registered as a dispatcher subscriber for its own
    /// object ids from construction until Dispose.
    /// </summary>
    internal class LogicComponent : IDisposable, IActionSubscriber
    {
        private readonly string _id;
        private readonly string _title;
        private readonly PresentationType _presentationType;
        private readonly TimeSpan _typicalDuration;
        private readonly TimeSpan _experienceDuration;
        private readonly StartConditionType _startCondition;
        private readonly DoorPositionConditionType _doorPositionCondition;
        /// <summary>
        /// Null until a door reading has been seen. It is only set for switchable locks whose lock
        /// type is not Mechanical, either from the initial data point or from later Read actions on the
        /// input id.
        /// </summary>
        private bool? _doorClosed;
        private readonly string _outputId;
        private readonly LockType _lockType;
        private readonly SwitchType _switchType;
        private readonly string _inputId;
        private readonly TimeSpan _lockPulseDuration;
        /// <summary>
        /// Set by a timed LockOpen as a Stopwatch timestamp plus how long the lock stays open.
        /// System ticks compare the elapsed time with the duration and close the lock once it is
        /// reached; null means no timed unlock is pending.
        /// </summary>
        private (long Timestamp, TimeSpan Duration)? _temporaryUnlock;
        /// <summary>
        /// While true, HandleTaskAction drops Open, Close, SwitchOn and SwitchOff actions, so
        /// normal commands cannot change the held output.
        /// </summary>
        private bool _emergencyLockOverride;
        private readonly bool _triggersOnGameFail;
        private readonly bool _triggersOnGameTime;
        private readonly TimeSpan _triggerTime;
        private readonly string _script;
        private readonly bool _useCustomScript;
        private readonly ScriptAgent _scriptAgent;
        /// <summary>
        /// Reentrancy guard for LaunchOperation; it is true only while a launch is in progress on
        /// the current call chain.
        /// </summary>
        private bool _launchingOperation;
        private readonly bool _manualCompletion;
        /// <summary>
        /// Mirrors whether this instance is currently subscribed to "System", so Subscribe and
        /// Unsubscribe are each called once per transition.
        /// </summary>
        private bool _systemSubscriptionActive;
        private SolvedState _solvedState = SolvedState.Idle;
        private readonly ConditionMatch _solvedConditionMatch = ConditionMatch.All;
        /// <summary>
        /// Time at which the solve conditions first held; used with _solvedDelay to decide when a
        /// pending solve becomes final.
        /// </summary>
        private DateTime _pendingStart;

        /// <summary>
        /// Static, so it is shared by all components; raised with the changed component as sender.
        /// </summary>
        internal static event EventHandler? TaskStateChanged;

        /// <summary>
        /// Only these types respond to Reset, PrepareForGameStart and Activate; locks, switches and
        /// informative items return early from them.
        /// </summary>
        private bool IsActivatableComponent =>
            _presentationType is PresentationType.Puzzle
                or PresentationType.Action
                or PresentationType.Experience
                or PresentationType.Operation
                or PresentationType.System;

        public bool HasSolvedConditions => _solvedConditions.Length > 0;

        /// <summary>
        /// Subscribes to system ticks only while the task runs or a timed unlock is pending, so
        /// idle components get no tick traffic. For example, a lock opened for 30 seconds
        /// subscribes here, and unsubscribes once LockClose clears the unlock while the task is not
        /// running.
        /// </summary>
        private void UpdateSystemSubscription()
        {
            bool shouldSubscribe = TaskState == TaskState.Active || _temporaryUnlock.HasValue;

            if (shouldSubscribe == _systemSubscriptionActive)
                return;

            if (shouldSubscribe)
                ActionDispatcher.Instance.Subscribe("System", this);
            else
                ActionDispatcher.Instance.Unsubscribe("System", this);

            _systemSubscriptionActive = shouldSubscribe;
        }

        /// <summary>
        /// The tick subscription is brought in line first, then the static event fires, then
        /// operators receive the status snapshot.
        /// </summary>
        private void NotifyTaskStateChanged()
        {
            UpdateSystemSubscription();
            TaskStateChanged?.Invoke(this, EventArgs.Empty);
            NotifyTaskState();
        }

        /// <summary>
        /// The snapshot carries state, on/off flag, activation time and playable-route membership;
        /// connectionId is passed to the notifier unchanged.
        /// </summary>
        public void NotifyTaskState(string? connectionId = null)
        {
            LogicMaster.Instance.EventNotifier.NotifyTaskState(new DtoTaskStatus
            {
                Id = Id,
                TaskState = _taskState,
                IsOn = _isOn,
                ActivationTime = _activationTime,
                IsOnPlayableRoute = LogicComponentManager.Instance.IsOnPlayableRoute(this)
            },
                connectionId);
        }

        public string Id => _id;

        internal string Title => _title;

        internal string Category => _presentationType.ToString();

        public SubscriberPriority Priority => SubscriberPriority.Low;

        internal TimeSpan TypicalDuration => _typicalDuration;

        internal TimeSpan ExperienceDuration => _experienceDuration;

        internal TimeSpan ActivationTime => _activationTime;

        internal TimeSpan CompletionTime => _completionTime;

        internal TaskDependency[] TaskDependencies => _taskDependencies;

        internal string Script => _script;

        internal bool UseCustomScript => _useCustomScript;

        internal PresentationType PresentationType => _presentationType;

        internal bool IsOn => _isOn;

        internal bool ManualCompletion => _manualCompletion;

        /// <summary>
        /// Virtual components change state only in memory and drive Start and Stop event sequences
        /// instead of dispatching output commands.
        /// </summary>
        private bool IsVirtual =>
            _presentationType == PresentationType.Lock && _lockType == LockType.Virtual ||
            _presentationType == PresentationType.Switch && _switchType == SwitchType.Virtual;

        internal bool TriggersOnGameFail => _triggersOnGameFail;

        internal bool TriggersOnGameTime => _triggersOnGameTime;

        internal TimeSpan TriggerTime => _triggerTime;

        protected List<Event> _eventList = new List<Event>();
        /// <summary>
        /// Defaults to an empty array so the condition loops and Length checks need no null
        /// handling when configuration has none.
        /// </summary>
        private readonly Condition[] _solvedConditions = Array.Empty<Condition>();
        private readonly TimeSpan _solvedDelay = TimeSpan.Zero;
        private readonly TaskDependency[] _taskDependencies = Array.Empty<TaskDependency>();


        /// <summary>
        /// After reading the configuration values, the constructor creates conditions, events,
        /// script agent and dependencies and subscribes to every relevant object id. The final
        /// UpdateTaskReadyState sets the first Ready or NotReady state, which also notifies
        /// operators.
        /// </summary>
        internal LogicComponent(CfgLogicComponent cfgLogicComponent)
        {
            _id = cfgLogicComponent.Id;
            _title = cfgLogicComponent.Title!;
            _presentationType = cfgLogicComponent.PresentationType;
            _typicalDuration = cfgLogicComponent.Duration;
            _script = cfgLogicComponent.Script;
            _useCustomScript = cfgLogicComponent.UseCustomScript;
            _startCondition = cfgLogicComponent.StartCondition;
            // The door condition only applies when an input id exists. Without one it is forced to
            // NotApplicable, so IsReady never waits for a door reading that cannot arrive.
            _doorPositionCondition = string.IsNullOrWhiteSpace(cfgLogicComponent.InputId)
                ? DoorPositionConditionType.None
                : cfgLogicComponent.DoorPositionCondition;
            _outputId = cfgLogicComponent.OutputId;
            _inputId = cfgLogicComponent.InputId;
            _lockType = cfgLogicComponent.LockType;
            _switchType = cfgLogicComponent.SwitchType;
            _lockPulseDuration = cfgLogicComponent.LockPulseDuration;
            _solvedDelay = cfgLogicComponent.SolvedDelay;
            _solvedConditionMatch = cfgLogicComponent.SolvedConditionMatch;
            _experienceDuration = cfgLogicComponent.ExperienceDuration;
            _manualCompletion = cfgLogicComponent.ManualCompletion;

            _triggersOnGameFail = cfgLogicComponent.TriggersOnGameFail;
            _triggersOnGameTime = cfgLogicComponent.TriggersOnGameTime;
            _triggerTime = cfgLogicComponent.TriggerTime;
            Serilog.Log.Debug("Create LogicComponent '{Id}'", Id);

            if (cfgLogicComponent.SolvedConditions != null && cfgLogicComponent.SolvedConditions.Any())
            {
                _solvedConditions = cfgLogicComponent.SolvedConditions.Select(sc => new Condition(sc)).ToArray();
            }

            if (cfgLogicComponent.Events != null)
            {
                foreach (var ev in cfgLogicComponent.Events)
                {
                    Event event1 = new Event(cfgLogicComponent.Id, cfgLogicComponent.Title, ev);
                    _eventList.Add(event1);
                }
            }

            if (UseCustomScript)
            {
                // The agent is created only for custom scripts. When it is null, solving and
                // readiness fall back to the configured conditions.
                _scriptAgent = new ScriptAgent(this);
                ScriptAgentManager.Instance.AddAgent(_scriptAgent);
            }

            if (cfgLogicComponent.Dependencies != null)
            {
                _taskDependencies = cfgLogicComponent.Dependencies.Select(dp => new TaskDependency(dp)).ToArray();
            }

            if (!string.IsNullOrEmpty(_outputId))
            {
                ActionDispatcher.Instance.Subscribe(_outputId, this);
            }

            if (!string.IsNullOrEmpty(_inputId))
            {
                // Seeds the door state from the current data point when its value is an int,
                // nonzero meaning closed, so readiness can be judged before the first Read action.
                // Any other value leaves _doorClosed null.
                if (_presentationType == PresentationType.Lock && _lockType != LockType.Mechanical && LogicMaster.Instance.DataPointManager?.GetDataPoint(_inputId)?.Value is int door)
                    _doorClosed = door != 0;
                ActionDispatcher.Instance.Subscribe(_inputId, this);
            }

            // These subscriptions let condition object changes reach HandleAction, which re-runs
            // CheckSolved while the task is running.
            foreach (var cd in _solvedConditions)
                ActionDispatcher.Instance.Subscribe(cd.ObjectId, this);

            UpdateTaskReadyState();
        }

        internal string[] HintList
        {
            get => _hintList;
            set
            {
                _hintList = value;
            }
        }
        internal TaskState TaskState
        {
            get
            {
                return _taskState;
            }
            set
            {
                // Assigning the current value does nothing; only a real change notifies.
                if (_taskState != value)
                {
                    _taskState = value;
                    NotifyTaskStateChanged();
                }
            }
        }

        /// <summary>
        /// Stops every event sequence, returns to Ready and clears timing and solve state before
        /// running the reset hooks. Ready has to be set first because UpdateTaskReadyState only
        /// reconsiders Ready and NotReady; a Running or Completed task would otherwise stay as it
        /// was.
        /// </summary>
        internal void Reset()
        {
            if (!IsActivatableComponent)
                return;

            LogLogic("Reset: " + Title);

            foreach (var ev in _eventList)
            {
                ev.StopCommandSequence();
            }

            TaskState = TaskState.Inactive;
            _activationTime = TimeSpan.Zero;
            _completionTime = TimeSpan.Zero;
            _solvedState = SolvedState.Idle;

            OnReset();

            UpdateTaskReadyState();
        }

        /// <summary>
        /// Running and Completed tasks are left alone. While a game runs, every remaining task
        /// counts as Ready whatever IsReady says; outside a game, IsReady chooses between Ready and
        /// NotReady.
        /// </summary>
        internal void UpdateTaskReadyState()
        {
            if (TaskState == TaskState.Unready || TaskState == TaskState.Inactive)
            {
                if (GameController.Instance.GameIsRunning || IsReady)
                    TaskState = TaskState.Inactive;
                else
                    TaskState = TaskState.Unready;
            }
        }

        /// <summary>
        /// Unlike Reset, this stops no event sequences and runs neither the reset hooks nor a
        /// readiness check; the task is simply set to Ready for a new game.
        /// </summary>
        internal void PrepareForGameStart()
        {
            if (!IsActivatableComponent)
                return;

            _solvedState = SolvedState.Idle;
            _activationTime = TimeSpan.Zero;
            _completionTime = TimeSpan.Zero;
            TaskState = TaskState.Inactive;
        }

        /// <summary>
        /// The pattern covers three activatable types; a System component qualifies only when its
        /// id is exactly "RoomStart". Script components do not qualify.
        /// </summary>
        internal bool SupportsTestStart =>
            _presentationType is PresentationType.Puzzle
                or PresentationType.Action
                or PresentationType.Experience
                || _presentationType == PresentationType.System && Id == "RoomStart";

        /// <summary>
        /// With commitRoute false, incoming paths are not committed, so no playable-route
        /// notification is sent. CheckSolved runs at the end, so a task that is already solvable
        /// completes in the same call; a System task with no solve delay, for instance, goes
        /// straight from Running to Completed.
        /// </summary>
        internal void Activate(bool commitRoute = true)
        {
            if (!IsActivatableComponent)
                return;

            bool wasUsedOnRoute = commitRoute && LogicComponentManager.Instance.CommitIncomingPaths(this);

            LogLogic("Activate: " + Title, false, LogicLogEventKind.ComponentActivated);
            // Activation time comes from total escape time, as does the completion time in SetCompleted.
            _activationTime = GameController.Instance.TotalEscapeTimeElapsed;
            if (_presentationType == PresentationType.Experience)
                _experienceStart = DateTime.UtcNow;

            TaskState = TaskState.Active;

            if (wasUsedOnRoute)
                LogicComponentManager.Instance.NotifyPlayableRoute();

            _solvedState = SolvedState.Idle;

            OnActivate();

            CheckSolved();
        }

        /// <summary>
        /// Clears the events and removes every dispatcher subscription made by the constructor or
        /// by UpdateSystemSubscription. A second call finds _disposedValue set and does nothing.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    _eventList.Clear();
                    foreach (var ct in _solvedConditions)
                        ActionDispatcher.Instance.Unsubscribe(ct.ObjectId, this);
                    if (!string.IsNullOrEmpty(_outputId))
                        ActionDispatcher.Instance.Unsubscribe(_outputId, this);
                    if (!string.IsNullOrEmpty(_inputId))
                        ActionDispatcher.Instance.Unsubscribe(_inputId, this);
                    if (_systemSubscriptionActive)
                        ActionDispatcher.Instance.Unsubscribe("System", this);
                }
            }
            _disposedValue = true;
        }

        /// <summary>
        /// A switchable lock with a door condition is not ready until a reading exists and matches
        /// it; for example, condition Closed needs _doorClosed to be true. After that the start
        /// condition decides: switchable items compare their on/off state. Activatable items using
        /// AllConditionsMet call AreConditionsReady; any other start condition needs a
        /// manual-completion script agent or conditions that are already solved. All other cases
        /// are ready.
        /// </summary>
        internal bool IsReady
        {
            get
            {
                if (_presentationType == PresentationType.Lock &&
                        _lockType != LockType.Mechanical &&
                        _doorPositionCondition != DoorPositionConditionType.None &&
                        (
                            string.IsNullOrEmpty(_inputId) ||
                            _doorClosed is not { } doorClosed ||
                            doorClosed != (_doorPositionCondition == DoorPositionConditionType.Closed)
                        )
                   )
                {
                    return false;
                }

                if (_startCondition != StartConditionType.DontCare)
                {
                    if (_presentationType == PresentationType.Lock || _presentationType == PresentationType.Switch)
                    {
                        if (_startCondition == StartConditionType.Solved)
                            return _isOn;
                        else
                            return !_isOn;
                    }
                    if (_presentationType == PresentationType.Puzzle || _presentationType == PresentationType.Action)
                    {
                        if (_startCondition == StartConditionType.Unsolved)
                            return AreConditionsReady();
                        else
                            return (ManualCompletion && _scriptAgent != null) || AreConditionsSolved();
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Informative items and switchable locks never solve themselves, System tasks always do,
        /// Experiencable ones solve once their duration has passed, and all others go through
        /// AreConditionsSolved. With a solve delay, the first positive check only records the start
        /// time, and a later check completes once the delay has passed. A negative check in between
        /// returns the state to Idle. Example: with a 5 s delay and conditions met at 10:00:00,
        /// completion happens on the first check after 10:00:05.
        /// </summary>
        internal void CheckSolved()
        {
            if (_solvedState != SolvedState.Solved)
            {

                bool areTaksSolved;

                switch (_presentationType)
                {
                    case PresentationType.Informative:
                    case PresentationType.Lock:
                        areTaksSolved = false;
                        break;
                    case PresentationType.System:
                        areTaksSolved = true;
                        break;
                    case PresentationType.Experience:
                        areTaksSolved = DateTime.UtcNow > _experienceStart + _experienceDuration;
                        break;
                    default:
                        areTaksSolved = AreConditionsSolved();
                        break;
                }

                if (areTaksSolved)
                {
                    if (_solvedState == SolvedState.Idle)
                    {
                        if (_solvedDelay > TimeSpan.Zero)
                        {
                            _solvedState = SolvedState.SolvedPending;
                            _pendingStart = DateTime.UtcNow;
                        }
                        else
                        {
                            _solvedState = SolvedState.Solved;
                            OnSolved();
                        }
                    }
                    else
                    {
                        // Reached only in SolvedPending; running tasks get ticks, so this branch
                        // is re-evaluated until the delay expires.
                        if (DateTime.UtcNow > (_pendingStart + _solvedDelay))
                        {
                            _solvedState = SolvedState.Solved;
                            OnSolved();
                        }
                    }
                }
                else
                {
                    _solvedState = SolvedState.Idle;
                }
            }
        }

        /// <summary>
        /// Script tasks count as solved when their agent reports finished, and also when there is
        /// no agent, because null is not false. Manual-completion tasks never solve themselves and
        /// wait for a Complete action. Otherwise a script agent decides if present, else the
        /// configured conditions.
        /// </summary>
        private bool AreConditionsSolved()
        {
            if (_presentationType == PresentationType.Operation)
                return _scriptAgent?.IsFinished() is not false;

            if (ManualCompletion)
                return false;

            return _scriptAgent is { } agent ? agent.IsSolved() : MatchesSolvedConditions();
        }

        /// <summary>
        /// No conditions means solved, so such a task completes as soon as it is checked while
        /// running. All needs every condition solved; any other match setting needs at least one.
        /// </summary>
        private bool MatchesSolvedConditions()
        {
            if (_solvedConditions.Length == 0)
                return true;

            return _solvedConditionMatch == ConditionMatch.All
                ? _solvedConditions.All(condition => condition.IsSolved)
                : _solvedConditions.Any(condition => condition.IsSolved);
        }

        /// <summary>
        /// A script agent's own readiness decides when there is one. Otherwise ready means that no
        /// condition is solved yet; manual-completion tasks and tasks without conditions are always
        /// ready.
        /// </summary>
        private bool AreConditionsReady()
        {
            if (_scriptAgent != null)
                return _scriptAgent.IsReady();

            if (!ManualCompletion && _solvedConditions.Length > 0)
                return _solvedConditions.All(cd => !cd.IsSolved);

            return true;
        }

        /// <summary>
        /// Only a running task completes, so a second completion is ignored. The Completed sequence
        /// is started before the state changes to Completed.
        /// </summary>
        internal void SetCompleted()
        {
            if (TaskState == TaskState.Active)
            {
                LogLogic("Completed: " + Title, false, LogicLogEventKind.ComponentCompleted);
                OnCompleted();
                _completionTime = GameController.Instance.TotalEscapeTimeElapsed;
                TaskState = TaskState.Completed;
            }
        }

        /// <summary>
        /// A system tick first closes an expired timed unlock. While running, every action, ticks
        /// included, re-checks the solve state, which is what advances delayed and time-based
        /// solves. Read actions update the door state for door-checked locks and the on/off state
        /// from the input for Mechanical locks, or from the output for everything else.
        /// </summary>
        public void HandleAction(DispatchableAction action)
        {
            if (action.ObjectId == "System" && action.ActionType == ActionType.Tick)
            {
                var unlock = _temporaryUnlock;
                if (unlock != null &&
                    Stopwatch.GetElapsedTime(unlock.Value.Timestamp) >= unlock.Value.Duration)
                {
                    LockClose();
                }
            }

            if (TaskState == TaskState.Active)
            {
                // Ticks are left out of the log; they arrive continuously while the task runs.
                if (action.ActionType != ActionType.Tick)
                    Log.Information("Handle Action. Task: {Task} Action: {@Action}", Id, action);
                CheckSolved();
            }

            if (action.ActionType == ActionType.ValueChanged)
            {
                if (_presentationType == PresentationType.Lock &&
                    _lockType != LockType.Mechanical &&
                    action.ObjectId == _inputId &&
                    action.TryGetAttribute<DataPoint>("Value", out var dp) &&
                    dp.Value is int doorValue)
                {
                    // Nonzero means closed; operators are only notified when the value changes.
                    bool doorClosed = doorValue != 0;
                    if (_doorClosed != doorClosed)
                    {
                        _doorClosed = doorClosed;
                        NotifyTaskState();
                    }
                }

                // Mechanical locks take their state from the input because SetOutput only pulses
                // their output; all other components mirror the output value.
                if (_presentationType == PresentationType.Lock && _lockType == LockType.Mechanical)
                {
                    if (action.ObjectId == _inputId &&
                        action.TryGetAttribute<DataPoint>("Value", out var dp1) &&
                        dp1.Value is int value)
                    {
                        bool inputVal = value != 0;
                        SetSwitchState(inputVal);
                    }
                }
                else
                {
                    if (action.ObjectId == _outputId &&
                        action.TryGetAttribute<DataPoint>("Value", out var dp2) &&
                        dp2.Value is int value)
                    {
                        bool outputVal = value != 0;
                        SetSwitchState(outputVal);
                    }
                }

            }

        }

        /// <summary>
        /// Resets the script agent, then starts the first Reset event sequence in list order, if
        /// any.
        /// </summary>
        internal void OnReset()

        {
            _scriptAgent?.Reset();

            _eventList.FirstOrDefault(ev => ev.EventType == EventType.Reset)
                ?.StartCommandSequence();
        }

        internal void OnSolved()
        {
            SetCompleted();
        }

        /// <summary>
        /// Activates the script agent, then starts the first Active (the Designer's TaskStarted) event
        /// sequence in list order, if any.
        /// </summary>
        internal void OnActivate()
        {
            _scriptAgent?.Activate();

            _eventList.FirstOrDefault(ev => ev.EventType is EventType.Active or EventType.TaskStarted)
                ?.StartCommandSequence();
        }

        internal void OnCompleted()
        {
            _eventList.FirstOrDefault(ev => ev.EventType is EventType.Completed or EventType.TaskEnded)
                ?.StartCommandSequence();
        }

        /// <summary>
        /// Unlike the lifecycle hooks, every Event entry (the Designer's OnCondition) is considered, and each whose conditions
        /// match the object id is started.
        /// </summary>
        internal void OnEvent(string objectId)
        {

            foreach (var ev in _eventList.Where(ev => ev.EventType is EventType.Event or EventType.OnCondition))
            {
                if (ev.MatchesConditionsFor(objectId))
                    ev.StartCommandSequence();
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// During an emergency override, lock and switch commands are dropped. The operator flag is
        /// set from the action source for the length of the call and restored in finally, even on
        /// exceptions, so nested calls log with the right flag. Launch passes its RepeatCount and
        /// Duration attributes to LaunchOperation.
        /// </summary>
        public void HandleTaskAction(DispatchableAction action, List<CommandSequence>? callerList = null, TimeSpan? unlockDuration = null)
        {
            if (_emergencyLockOverride && action.ActionType is ActionType.Close or ActionType.Open or ActionType.SwitchOn or ActionType.SwitchOff
                or ActionType.Lock or ActionType.Unlock or ActionType.TaskActionLock or ActionType.TaskActionUnlock or ActionType.OsLock or ActionType.OsUnlock
                or ActionType.TaskActionOn or ActionType.TaskActionOff or ActionType.OlOn or ActionType.OlOff)
                return;
            bool wasHandlingOperatorAction = _handlingOperatorAction;
            _handlingOperatorAction = action.Source == "Operator";
            try
            {
                switch (action.ActionType)
                {
                    case ActionType.Start:
                        Activate();
                        break;
                    case ActionType.Complete:
                        SetCompleted();
                        break;
                    case ActionType.Reset:
                        Reset();
                        break;
                    case ActionType.Open: case ActionType.Unlock: case ActionType.TaskActionUnlock: case ActionType.OsUnlock:
                        LockOpen(unlockDuration);
                        break;
                    case ActionType.Close: case ActionType.Lock: case ActionType.TaskActionLock: case ActionType.OsLock:
                        LockClose();
                        break;
                    case ActionType.SwitchOff: case ActionType.TaskActionOff: case ActionType.OlOff:
                        SwitchOff(); break;
                    case ActionType.SwitchOn: case ActionType.TaskActionOn: case ActionType.OlOn:
                        SwitchOn();
                        break;
                    case ActionType.Launch:
                        action.TryGetAttribute<int>("RepeatCount", out int repeatCount);
                        action.TryGetAttribute<TimeSpan>("Duration", out var repeatInterval);
                        LaunchOperation(repeatCount, repeatInterval, callerList);
                        break;
                    case ActionType.Cancel:
                        CancelOperation();
                        break;
                }
            }
            finally
            {
                _handlingOperatorAction = wasHandlingOperatorAction;
            }
        }

        /// <summary>
        /// Timed unlocks are offered only for switchable locks that are not Mechanical,
        /// since those are the only ones whose LockOpen is followed by a tick-driven LockClose.
        /// </summary>
        internal bool CanUnlockTemporarily =>
            _presentationType == PresentationType.Lock && _lockType != LockType.Mechanical;

        /// <summary>
        /// Virtual components have no physical output, so null is returned for them.
        /// </summary>
        internal string? EmergencyLockOutputId => IsVirtual ? null : _outputId;

        /// <summary>
        /// Turning the override on opens the lock with the output held and clears any timed unlock.
        /// Turning it off closes non-Mechanical locks with the hold released; Mechanical locks only
        /// have their output hold released and are not closed.
        /// </summary>
        internal void SetEmergencyLockOverride(bool active)
        {
            _emergencyLockOverride = active;

            if (active)
            {
                LockOpen(null, outputHold: true);
            }
            else if (_lockType != LockType.Mechanical)
            {
                LockClose(false);
            }
            else if (!string.IsNullOrEmpty(_outputId))
            {
                CommandDispatcher.Instance.SetOutputHold(_outputId, false);
            }
        }

        /// <summary>
        /// A null duration clears any pending timed unlock, while a value stores the current
        /// timestamp for the tick check. For locks, open maps to SetOutput(false) and close to
        /// SetOutput(true).
        /// </summary>
        private void LockOpen(TimeSpan? duration, bool? outputHold = null)
        {
            _temporaryUnlock = duration is null ? null : (Stopwatch.GetTimestamp(), duration.Value);
            UpdateSystemSubscription();
            LogLogic("Lock Open: " + Title);
            SetOutput(false, outputHold);
        }

        private void LockClose(bool? outputHold = null)
        {
            _temporaryUnlock = null;
            UpdateSystemSubscription();
            LogLogic("Lock Close: " + Title);
            SetOutput(true, outputHold);
        }

        private void SwitchOff()
        {
            LogLogic("Switch Off: " + Title);
            SetOutput(false);
        }

        private void SwitchOn()
        {
            LogLogic("Switch On: " + Title);
            SetOutput(true);
        }

        /// <summary>
        /// If a launch chain reaches this component again while it is still launching, the nested
        /// call logs an error and returns. Custom-script components are set running and their agent
        /// activated even when no Launch event exists. The flag is cleared in finally, which covers
        /// the early return too.
        /// </summary>
        internal void LaunchOperation(int reapeatCount, TimeSpan? repeatInterval = null, List<CommandSequence>? callerList = null)
        {
            if (_launchingOperation)
            {
                LogicLogger.LogError("Operation", $"Cyclic operation start detected, call chain stopped. Name: {Title}");
                return;
            }
            _launchingOperation = true;
            try
            {
                if (_useCustomScript)
                {
                    TaskState = TaskState.Active;
                    _solvedState = SolvedState.Idle;
                    _scriptAgent?.Activate();
                }

                LogLogic("Started: " + Title, EventSourceContext.Current == "Operator");

                if (_eventList.FirstOrDefault(ev => ev.EventType is EventType.Launch or EventType.LockOpened) is not { } evt)
                    return;

                evt.StartCommandSequence(reapeatCount, repeatInterval, callerList);
            }
            finally
            {
                _launchingOperation = false;
            }
        }

        /// <summary>
        /// Sets Ready directly, without UpdateTaskReadyState, and stops the Launch sequence if one
        /// exists.
        /// </summary>
        private void CancelOperation()
        {
            TaskState = TaskState.Inactive;
            LogLogic("Cancelled: " + Title);
            _eventList.FirstOrDefault(ev => ev.EventType is EventType.Launch or EventType.LockOpened)
                ?.StopCommandSequence();
        }

        /// <summary>
        /// Virtual components only change in-memory state. Mechanical locks send a pulse of the
        /// configured length only when opening; closing sends nothing and, when an input exists,
        /// just records the state. Other components send On or Off and record the state. When
        /// outputHold is given, the command goes through SetOutputHold instead of plain dispatch.
        /// </summary>
        private void SetOutput(bool isOn, bool? outputHold = null)
        {
            void DispatchOutput(DispatchableCommand command)
            {
                if (outputHold is { } hold)
                    CommandDispatcher.Instance.SetOutputHold(_outputId, hold, command);
                else
                    CommandDispatcher.Instance.DispatchCommand(command);
            }

            if (IsVirtual)
            {
                SetVirtualState(isOn);
                return;
            }

            if (_presentationType == PresentationType.Lock && _lockType == LockType.Mechanical)
            {
                if (!isOn && !string.IsNullOrEmpty(_outputId))
                {
                    var command = new DispatchableCommand(
                        _outputId,
                        CommandType.Pulse,
                        new Dictionary<string, object>
                        {
                            ["Value"] = 1,
                            ["Duration"] = _lockPulseDuration
                        });
                    DispatchOutput(command);
                }

                if (!string.IsNullOrEmpty(_inputId))
                    SetSwitchState(isOn);
            }
            else
            {
                if (!string.IsNullOrEmpty(_outputId))
                {
                    DispatchOutput(new DispatchableCommand(_outputId, isOn ? CommandType.On : CommandType.Off));
                }

                SetSwitchState(isOn);
            }
        }

        /// <summary>
        /// Acts only on a real change. Turning on stops the Stop (the Designer's LockClosed) sequence and starts the Start (LockOpened)
        /// sequence, and turning off does the reverse; a lock is on when locked, so it runs LockOpened as it goes off.
        /// </summary>
        private void SetVirtualState(bool isOn)
        {
            if (!SetSwitchState(isOn))
                return;

            var opened = isOn != (_presentationType == PresentationType.Lock);
            _eventList.FirstOrDefault(ev => ev.EventType == (isOn ? EventType.Stop : EventType.Start) || ev.EventType == (opened ? EventType.LockClosed : EventType.LockOpened))
                ?.StopCommandSequence();
            _eventList.FirstOrDefault(ev => ev.EventType == (isOn ? EventType.Start : EventType.Stop) || ev.EventType == (opened ? EventType.LockOpened : EventType.LockClosed))
                ?.StartCommandSequence();
        }

        /// <summary>
        /// Returns whether the state changed; an unchanged value sends no notification.
        /// </summary>
        private bool SetSwitchState(bool isOn)
        {
            if (isOn == _isOn)
                return false;

            _isOn = isOn;
            NotifyTaskState();
            return true;
        }

        /// <summary>
        /// Script components log under the category "Operation". While an operator action is
        /// handled, the operator flag is added to the event kind, and a current event-source
        /// subject, when set, replaces the default component subject.
        /// </summary>
        private void LogLogic(string message, bool isOperatorAction = false, LogicLogEventKind eventKind = LogicLogEventKind.None)
        {
            string category = _presentationType == PresentationType.Operation
                ? "Operation"
                : _presentationType.ToString();

            if (_handlingOperatorAction)
                eventKind |= LogicLogEventKind.OperatorInjected;

            LogicLogger.LogGameInfo(EventSourceContext.CurrentSubject ?? "Component: " + category, message, isOperatorAction, eventKind, Id, Title);
        }

        /// <summary>
        /// Starts as NotReady; the constructor's UpdateTaskReadyState moves it to Ready or keeps it
        /// NotReady.
        /// </summary>
        private TaskState _taskState = TaskState.Unready;
        private TimeSpan _activationTime;
        private TimeSpan _completionTime;
        private DateTime _experienceStart;
        private bool _isOn;
        private string[]? _hintList;
        private bool _disposedValue;
        private bool _handlingOperatorAction;

        /// <summary>
        /// Idle means not solved, SolvedPending means the conditions are met while the delay runs,
        /// and Solved means completion was triggered. In the Solved state CheckSolved does nothing
        /// until Reset, PrepareForGameStart, Activate or a custom-script launch sets Idle again.
        /// </summary>
        private enum SolvedState
        {
            Idle,
            SolvedPending,
            Solved,
        }
    }
}
