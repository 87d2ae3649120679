/*
 * Models one configured game task (door, switch, action, condition, experience, state machine or
 * control) built from a CfgLogicComponent. The constructor subscribes it to the ActionDispatcher
 * for its output, input and solved-condition objects, and it also subscribes to "System" while the
 * task is open or a timed unlock is pending. HandleAction reacts to dispatched actions: it expires
 * timed unlocks, re-checks solving while open, and tracks door position and switch state.
 * HandleTaskAction drives manual activation, completion, reset, locks, switches and operations.
 * Every TaskState change goes through one setter, which updates the System subscription, raises
 * the static event and pushes a status DTO to the EventNotifier.
 */
using Jint;
using Calvavio.ErcControl;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcControl.Dispatcher;
using Serilog;
using System.Diagnostics;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Dtos;

namespace Calvavio.ErcLogics
{
	  internal class LogicComponent : IDisposable, IActionSubscriber
	  {
		    /// <summary>
		    /// Idle means the solve conditions are not met yet. SolvedPending means they are met
		    /// but _solvedDelay is still running. Solved means OnSolved has already fired, and
		    /// CheckSolved does nothing more until something sets the state back to Idle.
		    /// </summary>
		    private enum SolvedState
		    {
			      Idle,
			      SolvedPending,
			      Solved
		    };
        /// <summary>
        /// Raised for every instance whenever its TaskState actually changes. The sender is the
        /// component and the args are always empty.
        /// </summary>
        internal static event EventHandler? TaskStateChanged;

		    protected List<Event> _eventList = new List<Event>();
		    private readonly string _id;
		    private readonly string _title;
		    private readonly PresentationType _presentationType;
        private readonly TimeSpan _typicalDuration;
        private readonly TimeSpan _experienceDuration;
        private readonly StartConditionType _startCondition;
		    private readonly DoorPositionConditionType _doorPositionCondition;
        /// <summary>
        /// Stays null until the input datapoint reports an int; nonzero means closed. IsReady
        /// treats null as a mismatch for any Open or Closed position condition.
        /// </summary>
        private bool? _doorClosed;
        private readonly string _outputId;
        private readonly LockType _lockType;
        private readonly SwitchType _switchType;
        private readonly string _inputId;
        private readonly TimeSpan _lockPulseDuration;
        /// <summary>
        /// A Stopwatch timestamp plus a duration for a timed unlock. While this is non-null the
        /// component stays subscribed to "System", so TimeElapsed actions can close the lock once
        /// the duration has passed.
        /// </summary>
        private (long stamp, TimeSpan duration)? _temporaryUnlock;

        private readonly Condition[] _solvedConditions = [];

        private readonly TimeSpan _solvedDelay = new TimeSpan(0);

        private readonly bool _triggersOnGameFail;
        private readonly bool _triggersOnGameTime;
        private readonly TimeSpan _triggerTime;
        private readonly string? _script;
		private readonly bool _useCustomScript;
		private readonly ScriptAgent? _scriptAgent;
		/// <summary>
		/// Re-entrancy guard for LaunchOperation, set only for the duration of one launch.
		/// </summary>
		private bool _launchingOperation;
		private readonly bool _manualCompletion;

		private readonly TaskDependency[] _taskDependencies = [];

        private bool _systemSubscriptionActive;
        /// <summary>
        /// Reset, PrepareForGameStart and Activate return early for presentation types not listed
        /// here, such as Door, Switch and Info.
        /// </summary>
        private bool IsActivatableComponent => _presentationType is PresentationType.Action or PresentationType.Condition
                                                                  or PresentationType.Experience or PresentationType.StateMach
                                                                  or PresentationType.Control;

		/// <summary>
		/// Keeps exactly one "System" subscription while needed. Comparing against
		/// _systemSubscriptionActive avoids subscribing or unsubscribing twice when the state and
		/// the unlock change independently.
		/// </summary>
		private void UpdateSystemSubscription()
		{
			var needsSystem = _taskState == TaskState.Open || _temporaryUnlock is not null;
			if(needsSystem == _systemSubscriptionActive) return;

			if(needsSystem)
				ActionDispatcher.Instance.Subscribe("System", this);
			else
				ActionDispatcher.Instance.Unsubscribe("System", this);

			_systemSubscriptionActive = needsSystem;
		}

		private LogicComponent.SolvedState _solvedState;
		private DateTime _pendingStart;
        private TaskState _taskState;
        private TimeSpan _activationTime;
        private TimeSpan _completionTime;
		private DateTime _experienceStart;
        private bool _isOn;
        private string?[] _hintList;

        /// <summary>
        /// Order matters: fields and conditions are set first, then events, the script agent and
        /// dependencies, then subscriptions and the initial door reading, and last the
        /// Closed/Waiting decision, which reads all of them.
        /// </summary>
        internal LogicComponent(CfgLogicComponent cfgLogicComponent)			
		{
			_id = cfgLogicComponent.Id;
			_title = cfgLogicComponent.Title;
			_presentationType = cfgLogicComponent.PresentationType;
            _typicalDuration = cfgLogicComponent.Duration;
            _script = cfgLogicComponent.Script;
			_useCustomScript = cfgLogicComponent.UseCustomScript;
			_startCondition = cfgLogicComponent.StartCondition;
            // Without an input id there is no position to read, so the position condition is
            // forced to Ignore.
            _doorPositionCondition = string.IsNullOrWhiteSpace(cfgLogicComponent.InputId)
                ? DoorPositionConditionType.Ignore
                : cfgLogicComponent.DoorPositionCondition;
            _outputId = cfgLogicComponent.OutputId;
            _inputId = cfgLogicComponent.InputId;
			_lockType = cfgLogicComponent.LockType;
			_switchType = cfgLogicComponent.SwitchType;
			_lockPulseDuration = cfgLogicComponent.LockPulseDuration;
			_solvedDelay = cfgLogicComponent.SolvedDelay;
            _experienceDuration = cfgLogicComponent.ExperienceDuration;
            _manualCompletion = cfgLogicComponent.ManualCompletion;
			_triggersOnGameFail = cfgLogicComponent.TriggersOnGameFail;
			_triggersOnGameTime = cfgLogicComponent.TriggersOnGameTime;
			_triggerTime = cfgLogicComponent.TriggerTime;
			
            Log.Debug("Create LogicComponent '{Id}'", Id);
			if(cfgLogicComponent.SolvedConditions != null && cfgLogicComponent.SolvedConditions.Any())
			{
				  _solvedConditions = cfgLogicComponent.SolvedConditions.Select(sc => new Condition(sc)).ToArray();
			}

			if(cfgLogicComponent.Events != null)
			{
				foreach (var cfgEvent in cfgLogicComponent.Events)
				{
					  var ev = new Event(cfgLogicComponent.Id, cfgLogicComponent.Title, cfgEvent);
					  _eventList.Add(ev);
				}
			}

			if(UseCustomScript)
			{
				  _scriptAgent = new ScriptAgent(this);
				  ScriptAgentManager.Instance.AddAgent(_scriptAgent);
			}

            if(cfgLogicComponent.Dependencies != null)
            {
                 _taskDependencies = cfgLogicComponent.Dependencies.Select(dp => new TaskDependency(dp)).ToArray();
			}

            if(!string.IsNullOrEmpty(_outputId))
                ActionDispatcher.Instance.Subscribe(_outputId, this);

			if(!string.IsNullOrEmpty(_inputId))
			{
				if(_presentationType == PresentationType.Door && _lockType != LockType.Mechanical)
				{
                    // Reads the current input value once so a non-mechanical door knows its
                    // position before the first ValueChanged arrives. A non-int value leaves it
                    // null.
                    var dataPointValue = LogicMaster.Instance.DataPointManager?.GetDataPoint(_inputId)?.Value;
					if(dataPointValue is int intVal)
					{
						_doorClosed = intVal != 0;
					}
				}
                ActionDispatcher.Instance.Subscribe(_inputId, this);
			}

			foreach (var sc in _solvedConditions)
			{
                ActionDispatcher.Instance.Subscribe(sc.ObjectId, this);
			}

            // Settles the initial task state into Closed or Waiting from readiness and game state.
            UpdateTaskReadyState();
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
		internal string? Script => _script;
		internal bool UseCustomScript => _useCustomScript;
        internal PresentationType PresentationType => _presentationType;
        internal bool IsOn => _isOn;
		internal string[] HintList { get => _hintList; set => _hintList = value; }
		public bool HasSolvedConditions => _solvedConditions.Length > 0;
		internal bool ManualCompletion => _manualCompletion;
		/// <summary>
		/// Virtual doors and switches never send commands; SetOutput sends them through
		/// SetVirtualState, which only changes state and runs events.
		/// </summary>
		private bool IsVirtual => (_presentationType == PresentationType.Door && _lockType == LockType.Virtual)
		                          || (_presentationType == PresentationType.Switch && _switchType == SwitchType.Virtual);
		internal bool TriggersOnGameFail => _triggersOnGameFail;
		internal bool TriggersOnGameTime => _triggersOnGameTime;
		internal TimeSpan TriggerTime => _triggerTime;
		/// <summary>
		/// Assigning the current value does nothing, so listeners and the notifier see only real
		/// transitions.
		/// </summary>
		internal TaskState TaskState
		{
			get => _taskState;
			set
			{
				if(_taskState != value)
				{
					_taskState = value;
                    NotifyTaskStateChanged();
				}
			}
		}

        /// <summary>
        /// The subscription update runs first so the "System" feed matches the new state before any
        /// listener reacts.
        /// </summary>
        private void NotifyTaskStateChanged()
		{
			UpdateSystemSubscription();
            TaskStateChanged?.Invoke(this, EventArgs.Empty);
            NotifyTaskState();
		}

		/// <summary>
		/// connectionId is passed straight through to the notifier; the playable-route flag is
		/// computed fresh on each call.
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
            }, connectionId);
		}

		/// <summary>
		/// Stops every running event sequence, closes the task and clears its times and solve
		/// progress. It then runs the script reset and the Reset event, and finally lets
		/// UpdateTaskReadyState move Closed to Waiting if the task is not ready.
		/// </summary>
		internal void Reset()
		{
			if(!IsActivatableComponent) return;
			
			LogLogic("Reset: " + Title);

			foreach(var ev in _eventList)
			{
				ev.StopCommandSequence();
			}

			TaskState = TaskState.Closed;
			_activationTime = new TimeSpan(0);
            _completionTime = new TimeSpan(0);
			_solvedState = SolvedState.Idle;
			OnReset();
            UpdateTaskReadyState();
		}

		/// <summary>
		/// Only Closed and Waiting are changed here; Open and Completed are left as they are.
		/// Example: a Closed door requiring Closed position reads open while no game runs, so
		/// IsReady is false and the state becomes Waiting. Once the door closes, the next call
		/// returns it to Closed.
		/// </summary>
		internal void UpdateTaskReadyState()
		{
			if ((_taskState == TaskState.Closed || _taskState == TaskState.Waiting)
			    && (GameController.Instance.GameIsRunning || IsReady))
				TaskState = TaskState.Closed;
			else if (_taskState == TaskState.Closed)
				TaskState = TaskState.Waiting;
		}

		/// <summary>
		/// Unlike Reset this runs no events or script reset and skips the readiness check, so the
		/// task starts the game Closed.
		/// </summary>
		internal void PrepareForGameStart()
		{
			if(!IsActivatableComponent) return;
			_solvedState = SolvedState.Idle;
			_activationTime = TimeSpan.Zero;
			_completionTime = TimeSpan.Zero;
			TaskState = TaskState.Closed;
		}

		/// <summary>
		/// Control components qualify only when their Id is exactly "RoomStart".
		/// </summary>
		internal bool SupportsTestStart
		{
			get
			{
				return _presentationType is PresentationType.Action or PresentationType.Condition or PresentationType.Experience
				   || (Id == "RoomStart" && _presentationType == PresentationType.Control);
			}
		}

		/// <summary>
		/// When commitRoute is true, the manager commits incoming paths, and a true result makes it
		/// republish the playable route after the task is Open. The activation time is stored
		/// before the state change so the status DTO carries it. The final CheckSolved lets Control
		/// tasks complete immediately.
		/// </summary>
		internal void Activate(bool commitRoute = true)
		{
			if(!IsActivatableComponent) return;

            bool routeVisited = commitRoute && LogicComponentManager.Instance.CommitIncomingPaths(this);

            LogLogic("Activate: " + Title, false, LogicLogEventKind.Activation);

            _activationTime = GameController.Instance.TotalEscapeTimeElapsed;
			if (_presentationType == PresentationType.Experience)
				_experienceStart = DateTime.UtcNow;
            TaskState = TaskState.Open;
            if (routeVisited)
                LogicComponentManager.Instance.NotifyPlayableRoute();
            _solvedState = SolvedState.Idle;
			OnActivate();
			CheckSolved();
			
		}

		/// <summary>
		/// Undoes every subscription the constructor made, and undoes "System" only if it is
		/// currently held. Repeated calls do nothing after the first.
		/// </summary>
		protected void Dispose(bool disposing)
		{
			if (!_disposedValue)
			{
				if (disposing)
				{
					_eventList.Clear();
					foreach(var sc in _solvedConditions)
						ActionDispatcher.Instance.Unsubscribe(sc.ObjectId, this);
                    if(!string.IsNullOrEmpty(_outputId))
                        ActionDispatcher.Instance.Unsubscribe(_outputId, this);
                    if(!string.IsNullOrEmpty(_inputId))
                    	ActionDispatcher.Instance.Unsubscribe(_inputId, this);

                    if(_systemSubscriptionActive)
						ActionDispatcher.Instance.Unsubscribe("System", this);

                }
			}
			_disposedValue = true;
		}


		/// <summary>
		/// Non-mechanical doors with a position condition first need a known, matching position.
		/// After that, a start condition other than Ignore decides: doors and switches compare
		/// _isOn, and actions and conditions check their conditions. Every other case is ready.
		/// </summary>
		internal bool IsReady
		{				
			get
			{
				// Example: the condition is Closed and _doorClosed is null, so null != true and
				// the task is not ready.
				if(_presentationType == PresentationType.Door && _lockType != LockType.Mechanical
				   && _doorPositionCondition != DoorPositionConditionType.Ignore
				   && (string.IsNullOrEmpty(_inputId) || _doorClosed != (_doorPositionCondition == DoorPositionConditionType.Closed)))
					return false;

				if(_startCondition != StartConditionType.Ignore)
				{
					if(_presentationType is PresentationType.Door or PresentationType.Switch)
					{
						return _startCondition == StartConditionType.On ? _isOn : !_isOn;
                    }
					else if(_presentationType is PresentationType.Action or PresentationType.Condition)
                    {
						// For On, the task is ready while its conditions are still unsolved. For
						// any other non-Ignore value it needs manual completion with a script
						// agent, or conditions that are already solved.
						return _startCondition == StartConditionType.On
                               ? AreConditionsReady()
                               : (ManualCompletion && _scriptAgent != null) || AreConditionsSolved();
                    }
                }
				
				return true;
			}
		}


		/// <summary>
		/// Once Solved, nothing changes until a reset. Info and Door never solve here, Control
		/// always does, and Experience solves after its duration; the rest use AreConditionsSolved.
		/// With a delay, the first true check stamps _pendingStart, and only a later true check
		/// past the delay completes the task. Any false check in between restarts the delay from
		/// Idle. Example: with a 5 s delay and conditions true at t=0, a TimeElapsed check at t=6
		/// calls OnSolved.
		/// </summary>
		internal void CheckSolved()
		{
			if(_solvedState != SolvedState.Solved)
			{
				bool conditionsSolved;
				switch(_presentationType)
				{
					case PresentationType.Info:
					case PresentationType.Door:
						conditionsSolved = false;
						break;
					case PresentationType.Control:
						conditionsSolved = true;
						break;
					case PresentationType.Experience:
						// Strictly greater, so an Experience completes on the first check after
						// its duration ends.
						conditionsSolved = DateTime.UtcNow > _experienceStart + _experienceDuration;
						break;
					default:
						conditionsSolved = AreConditionsSolved();
						break;
				}

				if (conditionsSolved)
				{
					if(_solvedState == SolvedState.Idle)
					{
						if(_solvedDelay > TimeSpan.Zero)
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
					else if(DateTime.UtcNow > _pendingStart + _solvedDelay)
					{
						_solvedState = SolvedState.Solved;
						OnSolved();
					}
				}
				else
				{
					_solvedState = SolvedState.Idle;
				}
			}
		}

		/// <summary>
		/// StateMach follows its script agent's IsFinished, or counts as solved with no agent.
		/// Manual completion never solves automatically. Otherwise the agent decides, or all
		/// conditions must be solved; with an empty condition array All returns true, so the task
		/// solves at once.
		/// </summary>
		private bool AreConditionsSolved()
		{
			if(_presentationType == PresentationType.StateMach)
				return _scriptAgent?.IsFinished() ?? true;
			if(ManualCompletion)
				return false;
			return _scriptAgent?.IsSolved() ?? _solvedConditions.All(condition => condition.IsSolved);
		}

		/// <summary>
		/// Ready means nothing is solved yet; manual completion or an empty condition list counts
		/// as ready.
		/// </summary>
		private bool AreConditionsReady()
		{
			if(_scriptAgent != null) return _scriptAgent.IsReady();
			return (ManualCompletion || _solvedConditions.Length == 0) || _solvedConditions.All(cd => !cd.IsSolved);
		}

		/// <summary>
		/// Takes effect only from Open. The Completed event sequence starts before the state
		/// switches, so it still sees the task as Open.
		/// </summary>
		internal void SetCompleted()
		{
			if(TaskState == TaskState.Open)
			{
				LogLogic("Completed: " + Title, false, LogicLogEventKind.Completion);
				
				OnCompleted();
				_completionTime = GameController.Instance.TotalEscapeTimeElapsed;
				TaskState = TaskState.Completed;
			}
		}

		private bool _disposedValue;
		private bool _handlingOperatorAction;

		/// <summary>
		/// Has three independent parts: expiring a timed unlock, re-checking solving while Open,
		/// and tracking values. Mechanical doors take _isOn from their input and return. Other
		/// components take _isOn from their output, while non-mechanical doors also track position
		/// from the input.
		/// </summary>
		public void HandleAction(DispatchableAction action)
	    {
            // The expiry check runs before the solve check. LockClose clears _temporaryUnlock and
            // may drop the "System" subscription.
            if(action.ObjectId == "System" && action.ActionType == ActionType.TimeElapsed && _temporaryUnlock is { } pending) {
                var (stamp, duration) = pending;
                if(Stopwatch.GetElapsedTime(stamp) >= duration)
					LockClose();
            }

            if(_taskState == TaskState.Open)
            {
				if(action.ActionType != ActionType.TimeElapsed)
					Log.Information("Handle Action. Task: {Task} Action: {@Action}", Id, action);
                CheckSolved();
            }

			if (action.ActionType == ActionType.ValueChanged)
			{
				if (_presentationType == PresentationType.Door && _lockType != LockType.Mechanical && action.ObjectId == _inputId
				    && action.TryGetAttribute("Value", out DataPoint dp) && dp.Value is int intVal)
				{
					bool closed = intVal != 0;
					if (_doorClosed != closed)
					{
						_doorClosed = closed;
						NotifyTaskState();
					}
				}

				if (_presentationType == PresentationType.Door && _lockType == LockType.Mechanical)
				{
					if (action.ObjectId == _inputId && action.TryGetAttribute("Value", out DataPoint dataPoint)
					    && dataPoint.Value is int value)
					{
						bool isOn = value != 0;
						SetSwitchState(isOn);
						return;
					}
				}
				else if (action.ObjectId == _outputId && action.TryGetAttribute("Value", out DataPoint dataPoint2)
					&& dataPoint2.Value is int value2)
				{
					bool isOn = value2 != 0;
					SetSwitchState(isOn);
				}
			}
        }

		internal void OnReset()
		{			
		     _scriptAgent?.Reset();

            // Start CommandSequence
            var evReset = _eventList.FirstOrDefault(ev => ev.EventType == EventType.Reset);
			evReset?.StartCommandSequence();
		}

        internal void OnSolved()
        {
	        SetCompleted();
        }

        internal void OnActivate()
        {
            _scriptAgent?.Activate();

			// Start CommandSequence
			var evOnPresent = _eventList.FirstOrDefault(ev => ev.EventType == EventType.Opened);
			evOnPresent?.StartCommandSequence();
		}

        internal void OnCompleted()
        {
            // Start CommandSequence
            var evCompleted = _eventList.FirstOrDefault(ev => ev.EventType == EventType.Completed);
            evCompleted?.StartCommandSequence();
        }

        /// <summary>
        /// Starts each Changed event that references objectId, but only when all of that event's
        /// conditions are solved.
        /// </summary>
        internal void OnEvent(string objectId)
        {
            List<Event> activeEvents = _eventList.Where(ev => ev.EventType == EventType.Changed).ToList();
            foreach (var ev in activeEvents) {
	            bool affectsEvent = ev.Conditions.Any(c => c.ObjectId == objectId);

                if(affectsEvent && ev.Conditions.All(ev => ev.IsSolved))
                    ev?.StartCommandSequence();

            }
        }

		public void Dispose()
	    {
		    // Do not change this code. Put clean-up code in 'Dispose(bool disposing)' method
		    Dispose(true);
		    GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Marks operator-sourced actions so LogLogic tags them with OperatorOverride. The previous
        /// flag is restored in finally, so nested calls keep the outer caller's marking even if an
        /// action throws.
        /// </summary>
        public void HandleTaskAction(DispatchableAction action, List<CommandSequence>? callerList = null, TimeSpan? unlockDuration = null)
		{
			bool wasHandlingOperatorAction = _handlingOperatorAction;
			_handlingOperatorAction = action.Source == "Operator";

			try
			{
			switch (action.ActionType)
			{
				case ActionType.ManualTask:
					Activate();
					break;

				case ActionType.ManualSolved:
					SetCompleted();
					break;

				case ActionType.ManualReset:
					Reset();
					break;

				case ActionType.LockOpen:
					LockOpen(unlockDuration);
					break;

				case ActionType.LockClose:
					LockClose();
					break;

				case ActionType.SwitchOff:
					SwitchOff();
					break;

				case ActionType.SwitchOn:
					SwitchOn();
					break;

				case ActionType.StartOperation:
					action.TryGetAttribute("RepeatCount", out int mr);
					action.TryGetAttribute("Duration", out TimeSpan duration);
                    LaunchOperation(mr, duration, callerList);
					break;

				case ActionType.CancelOperation:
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
		/// LockOpen itself does not check this flag.
		/// </summary>
		internal bool CanUnlockTemporarily => _presentationType == PresentationType.Door && _lockType != LockType.Mechanical;

		/// <summary>
		/// Unlocking drives the output off. A null duration clears any pending timer, so the lock
		/// stays open until LockClose.
		/// </summary>
		private void LockOpen(TimeSpan? duration)
		{
			_temporaryUnlock = duration is null
				? null
				: (Stopwatch.GetTimestamp(), duration.Value);
			UpdateSystemSubscription();
			LogLogic("Lock Open: " + Title);
			SetOutput(false);
		}

		/// <summary>
		/// Locking drives the output on and cancels any pending timed unlock.
		/// </summary>
		private void LockClose()
		{
			_temporaryUnlock = null;
			UpdateSystemSubscription();
			LogLogic("Lock Close: " + Title);
			SetOutput(true);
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
        /// If a command sequence starts this same operation again while it is launching, the nested
        /// call is logged and dropped instead of recursing. With a custom script the task is
        /// reopened and the agent reactivated before the Operation event starts.
        /// </summary>
        internal void LaunchOperation(int reapeatCount, TimeSpan? repeatInterval, List<CommandSequence>? callerList = null)
		{
            if(_launchingOperation) {
                LogicLogger.LogError("Operation", "Cyclic operation start detected, call chain stopped. Name: " + Title);
	            return;
            }

            _launchingOperation = true;
            try
            {
                if(_useCustomScript)
				{
					TaskState = TaskState.Open;
					_solvedState = SolvedState.Idle;
					_scriptAgent?.Activate();
				}

				LogLogic("Started: " + Title, EventSourceContext.Current == "Operator");

				var evOnPresent = _eventList.FirstOrDefault(ev => ev.EventType == EventType.Operation);
				// With no Operation event there is nothing to run; the finally block still clears
				// the guard.
				if(evOnPresent is null) return;
					evOnPresent.StartCommandSequence(reapeatCount, repeatInterval, callerList);
            }
            finally
            {
                _launchingOperation = false;
            }
        }

		/// <summary>
		/// Moving to Closed also releases the "System" subscription unless a timed unlock is
		/// pending.
		/// </summary>
		private void CancelOperation()
		{
			TaskState = TaskState.Closed;
			LogLogic("Cancelled: " + Title);
			var ev = _eventList.FirstOrDefault(ev => ev.EventType == EventType.Operation);
			ev?.StopCommandSequence();
		}

		/// <summary>
		/// Virtual components only change state. Mechanical doors send a pulse only to open (isOn
		/// false) and never a close command, and they update state only when an input exists;
		/// otherwise a later input ValueChanged does it. All others send On or Off when an output
		/// exists and update _isOn either way.
		/// </summary>
		private void SetOutput(bool isOn)
		{
			if(IsVirtual)
			{
				SetVirtualState(isOn);
				return;
			}

			if(_presentationType == PresentationType.Door && _lockType == LockType.Mechanical)
			{
				if(!isOn && !string.IsNullOrEmpty(_outputId))
				{
					var dispatchableCommand = new DispatchableCommand(_outputId, CommandType.SetPulse,
						new Dictionary<string, object> { { "Value", 1 }, { "Duration", _lockPulseDuration } });

					CommandDispatcher.Instance.DispatchCommand(dispatchableCommand);
				}

				if(!string.IsNullOrEmpty(_inputId))
				{
					SetSwitchState(isOn);
				}
				return;
			}

			if(!string.IsNullOrEmpty(_outputId))
			{
				var dispatchableCommand = isOn
				  ? new DispatchableCommand(_outputId, CommandType.On)
				  : new DispatchableCommand(_outputId, CommandType.Off);

				CommandDispatcher.Instance.DispatchCommand(dispatchableCommand);
			}

			SetSwitchState(isOn);
		}

		private void SetVirtualState(bool isOn)
		{
			if(!SetSwitchState(isOn)) return;
			// On stops StateOpen and starts StateClosed, and off does the reverse. Nothing runs
			// when the state is unchanged.
			var ev = _eventList.FirstOrDefault(ev => ev.EventType == (isOn ? EventType.StateOpen : EventType.StateClosed));
			ev?.StopCommandSequence();
			ev = _eventList.FirstOrDefault(ev => ev.EventType == (isOn ? EventType.StateClosed : EventType.StateOpen));
			ev?.StartCommandSequence();
		}

		/// <summary>
		/// Returns whether _isOn actually changed, and notifies only in that case.
		/// </summary>
		private bool SetSwitchState(bool isOn)
		{
			if(isOn == _isOn) return false;

			_isOn = isOn;
            NotifyTaskState();
			return true;
		}

        /// <summary>
        /// State machines are logged as "Operation". The current event-source subject overrides the
        /// default "Component: type" subject.
        /// </summary>
        private void LogLogic(string message, bool isOperatorAction = false, LogicLogEventKind eventKind = LogicLogEventKind.Generic)
		{
			var componentType = _presentationType == PresentationType.StateMach ? "Operation" : _presentationType.ToString();
			if(_handlingOperatorAction)
				eventKind |= LogicLogEventKind.OperatorOverride;
			LogicLogger.LogGameInfo(EventSourceContext.CurrentSubject ?? "Component: " + componentType,
				message,
				isOperatorAction,
				eventKind,
				Id,
				_title);
		}

	  }
}
