/*
 * Runs a single game session as a state machine (Ready, ReadyToRun, Running, ExtendedTimeRunning,
 * Completed, CompletedExtended). It also keeps a countdown clock with pauses and operator
 * corrections, a completion factor built from per-task duration allocations, and the pre-game
 * settings for language, skill level and team. Start must run first: it subscribes to the
 * "System", "GameController" and "VisualTaskManager" channels, and HandleAction ignores everything
 * until then. Timer ticks drive remaining-time updates, deferred task activation, ready checks and
 * time-triggered components. Task completions arrive through the static
 * LogicComponent.TaskStateChanged event. Every change funnels into UpdateGameInfo, and the
 * BeginUpdate/EndUpdate counter batches those calls into one publish.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Timers;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcControl.Dispatcher;
using Calvavio.Logging;


namespace Calvavio.ErcLogics;
/// <summary>
/// GameController implements the game controller's task
/// </summary>
public class GameController : IActionSubscriber
{


    #region Members
    public string Id => "GameController";
    private GameState _gameState;
    /// <summary>
    /// Holds ["Normal"] only until Start replaces it with the normalized configured list, which may
    /// be empty.
    /// </summary>
    private string[] _skillLevels = ["Normal"];
    private string[] _languages;
    private string _currentLanguage;
    /// <summary>
    /// True only when the raw configuration had at least one non-blank level;
    /// IsDependencyApplicable uses it so that skill-limited dependencies never apply when no levels
    /// are configured.
    /// </summary>
    private bool _hasConfiguredSkillLevels;
    private string _skillLevel = "Normal";
    private bool _requestTeamCount;
    private int _teamCountMinimum;
    private int _teamCountMaximum;
    private bool _requestTeamInfo;
    private bool _forceGameSettings;
    /// <summary>
    /// Null means no team count has been given yet; MissingGameSettings treats null as missing when
    /// team count is requested in forced mode.
    /// </summary>
    private int? _teamCount;
    private string _teamInfo = "";
    private bool _started = false;
    /// <summary>
    /// Configured game duration; the countdown starts from this value and VirtualElapsedTime is
    /// derived from it.
    /// </summary>
    private TimeSpan _maxEscapeTime;
    /// <summary>
    /// Frozen escape time set once by BookmarkEscapeTime; while set, TotalEscapeTimeElapsed returns
    /// it and the clock stops moving.
    /// </summary>
    private TimeSpan? _finalEscapeTime = null;
    /// <summary>
    /// Sum of the operator's ±1 minute adjustments and committed pause durations; it is subtracted
    /// from elapsed time, so a positive value gives the players more remaining time.
    /// </summary>
    private TimeSpan _totalCorrectionTime = TimeSpan.FromSeconds(0);
    private TimeSpan _remainingTime;
    /// <summary>
    /// Set when a run starts; only TotalTimeElapsed reads it.
    /// </summary>
    private DateTime _timeStampStartPressed;
    /// <summary>
    /// Null until the escape clock actually starts (GameStart service task or a test start); before
    /// that no wall time counts against the countdown.
    /// </summary>
    private DateTime? _timeStampGameStart;
    /// <summary>
    /// Non-null exactly while paused; the running pause is added to corrections live through
    /// EffectiveCorrectionTime.
    /// </summary>
    private DateTime? _timeStampPaused;
    /// <summary>
    /// -1 when not paused; otherwise the last whole pause second published, so a paused clock
    /// republishes at most once per second.
    /// </summary>
    private int _lastPublishedPauseSecond = -1;
    private TimeSpan? _finalWallElapsedTime;
    private TimeSpan _totalProgressDuration;
    private TimeSpan _completedProgressDuration;
    private double _completionFactor;
    /// <summary>
    /// Filled at StartGame sorted ascending by TriggerTime; ticks inspect only the head, so at most
    /// one component fires per tick.
    /// </summary>
    private readonly List<LogicComponent> _componentsToTriggerOnTime = [];
    /// <summary>
    /// Set when a task completes during a run and consumed by the next timer tick, which then runs
    /// TryActivateTasks once.
    /// </summary>
    private bool _checkTasksToActivate = false;

    /// <summary>
    /// Nesting depth of BeginUpdate calls; UpdateGameInfo publishes only at depth zero.
    /// </summary>
    private int _preventUpdate = 0;
    /// <summary>
    /// Records that an UpdateGameInfo call was suppressed, so the outermost EndUpdate publishes
    /// once.
    /// </summary>
    private bool _stateChanged;
    private static GameController instance;
    #endregion



    #region instance and command execution
    /// <summary>
    /// Private so that only Instance creates the object; the handler stays attached to the static
    /// event for the object's lifetime.
    /// </summary>
    private GameController()
    {
        LogicComponent.TaskStateChanged += LogicComponent_TaskStateChanged;
    }


    
    internal static GameController Instance => instance ??= new GameController();
    public SubscriberPriority Priority => SubscriberPriority.Immediate;

    #endregion

    TimeSpan MaxEscapeTime => _maxEscapeTime;

    #region start and stop
    /// <summary>
    /// Calling it again while started does nothing. All field resets run inside one update bracket,
    /// so the several UpdateGameInfo calls they cause collapse into at most one publish at
    /// EndUpdate.
    /// </summary>
    internal void Start(LogicConfiguration logicConfiguration)
    {
        if (_started)
            return;
        _started = true;
        TraceLog.Info("Start GameController");
        ActionDispatcher.Instance.Subscribe("System", this);
        ActionDispatcher.Instance.Subscribe("GameController", this);
        ActionDispatcher.Instance.Subscribe("VisualTaskManager", this);
        BeginUpdate();
        try
        {
            _maxEscapeTime = logicConfiguration.GameDuration;
            // Languages go through the same normalization as skill levels: blanks dropped, entries
            // trimmed, case-insensitive duplicates removed, e.g. [" de", "DE", "", "en"] becomes
            // ["de", "en"]. "Default" is used when none remain.
            _languages = NormalizeSkillLevels(logicConfiguration.Languages);
            _currentLanguage = _languages.FirstOrDefault() ?? "Default";
            // Computed from the raw configuration before normalization, which only drops blank
            // entries; an absent list counts as empty.
            _hasConfiguredSkillLevels = (logicConfiguration.SkillLevels ?? [])
                .Any(level => !string.IsNullOrWhiteSpace(level));
            _skillLevels = NormalizeSkillLevels(logicConfiguration.SkillLevels);
            _skillLevel = _skillLevels.FirstOrDefault() ?? "Normal";
            _requestTeamCount = logicConfiguration.RequestTeamCount;
            _teamCountMinimum = logicConfiguration.TeamCountMinimum;
            _teamCountMaximum = logicConfiguration.TeamCountMaximum;
            _requestTeamInfo = logicConfiguration.RequestTeamInfo;
            _forceGameSettings = logicConfiguration.ForceGameSettings;
            _teamCount = null;
            _teamInfo = "";
            // Must follow the loading of _forceGameSettings and both lists, because it reads them
            // to decide which choices to blank.
            ClearForcedGameSettings();
            _checkTasksToActivate = false;
            _completionFactor = 0;
            _timeStampGameStart = null;
            _timeStampPaused = null;
            _finalEscapeTime = null;
            _finalWallElapsedTime = null;
            _totalCorrectionTime = TimeSpan.Zero;
            _componentsToTriggerOnTime.Clear();
            // The setter only publishes on an actual change, so restarting from Ready raises no
            // state-change log.
            GameState = GameState.Ready;
        }
        finally
        {
            EndUpdate();
        }

    }
    /// <summary>
    /// Unsubscribes and reports Ready, then dispatches StopInstance; time fields are left as they
    /// are until the next Start resets them.
    /// </summary>
    internal void Stop()
    {
        if (!_started)
            return;
        _started = false;
        TraceLog.Info("Stop GameController");
        ActionDispatcher.Instance.Unsubscribe("System", this);
        ActionDispatcher.Instance.Unsubscribe("GameController", this);
        ActionDispatcher.Instance.Unsubscribe("VisualTaskManager", this);
        ActionDispatcher.Instance.Unsubscribe("GameHostAlert", this);
        GameState = GameState.Ready;
        CommandDispatcher.Instance.DispatchCommand(new DispatchableCommand("GameController", CommandType.StopInstance));
    }
    #endregion


    #region update management
    /// <summary>
    /// Every call must be paired with EndUpdate, which is why callers wrap their bodies in
    /// try/finally.
    /// </summary>
    private void BeginUpdate() => _preventUpdate++;
    /// <summary>
    /// Never lets the counter go below zero. Only the call that brings it to zero flushes a pending
    /// change. For example, HandleAction → HandleGameControllerAction → StartGame nests to depth 3,
    /// and only the outermost EndUpdate publishes.
    /// </summary>
    private void EndUpdate()
    {
        if (_preventUpdate > 0)
            _preventUpdate--;
        if (_preventUpdate == 0)
        {
            if (_stateChanged)
            {
                _stateChanged = false;
                UpdateGameInfo();
            }
        }
    }
    #endregion update managementt

    #region public Interface


    /// <summary>
    /// Fires for every state change of any LogicComponent. On completion during a run it recomputes
    /// progress and completes the soft-related parent tasks. Activation of tasks this unblocks is
    /// left to the next timer tick through _checkTasksToActivate rather than done here.
    /// </summary>
    private void LogicComponent_TaskStateChanged(object sender, EventArgs e)
    {
        LogicComponent component = (LogicComponent)sender;

        if (component.TaskState == TaskState.Completed)
        {
            if (GameIsRunning)
            {
                CalculateCompletionFactor();
                if (GameIsRunning)
                {
                    _checkTasksToActivate = true;
                    var parents = LogicComponentManager.Instance.GetSoftRelatedParentTasks(component);
                    foreach (var parent in parents)
                    {
                        parent.SetCompleted();
                    }
                }
            }
        }
        // Any state change publishes while started, even when the task did not complete.
        if (_started)
            UpdateGameInfo();
    }

    /// <summary>
    /// Uses only tasks on the playable route. GameProgressDurationCalculator splits MaxEscapeTime
    /// over them, and the factor is completed allocated seconds over total allocated seconds.
    /// Example: allocations 600, 900 and 1500 s with the first two completed give 1500/3000 = 0.5.
    /// Tasks without an allocation add 0, and a zero total yields 0. Outside a run the factor is
    /// forced to 0.
    /// </summary>
    void CalculateCompletionFactor()
    {
        if (!GameIsRunning)
        {
            CompletionFactor = 0;
            return;
        }
        var progressTasks = LogicComponentManager.Instance.GetAllTasks()
            .Where(LogicComponentManager.Instance.IsOnPlayableRoute)
            .ToArray();
        var progressDurations = GameProgressDurationCalculator.Calculate(MaxEscapeTime,
            progressTasks.Select(task => new GameProgressDurationInput
            {
                Id = task.Id,
                PresentationType = task.PresentationType,
                EstimatedDuration = task.TypicalDuration,
                AbsoluteDuration = task.ExperienceDuration
            }));
        _totalProgressDuration = progressDurations.TotalAllocatedDuration;
        _completedProgressDuration = TimeSpan.FromSeconds(progressTasks
            .Where(task => task.TaskState == TaskState.Completed)
            .Sum(task => progressDurations.Allocations.TryGetValue(task.Id, out var allocation)
                ? allocation.CalculatedDuration.TotalSeconds
                : 0));
        if (_totalProgressDuration.TotalSeconds > 0)
            CompletionFactor = Math.Clamp(_completedProgressDuration.TotalSeconds / _totalProgressDuration.TotalSeconds, 0, 1);
        else
            CompletionFactor = 0;
    }

    /// <summary>
    /// Dependencies without a skill limit always apply; limited ones apply only when skill levels
    /// were configured and the current level matches.
    /// </summary>
    internal bool IsDependencyApplicable(CfgDependency dependency)
    {
        return !dependency.LimitSkillLevels
            || (_hasConfiguredSkillLevels && dependency.AppliesToSkillLevel(_skillLevel));
    }



    /// <summary>
    /// Single pass over a snapshot of NotActive tasks; ToArray fixes the set before any Activate
    /// call changes states. A task activates when it has an applicable path and all hard parents
    /// are completed; a task with no hard parents passes because All is true on an empty set. Tasks
    /// unblocked by activations in this pass wait for another completion to set the flag again.
    /// </summary>
    private void TryActivateTasks()
    {
        var availableTasks = LogicComponentManager.Instance.GetAllTasks().
                              Where(tsk => tsk.TaskState == TaskState.NotActive);
        var tasksToStart = availableTasks.ToArray();
        foreach (var tasktoStart in tasksToStart)
        {
            if (LogicComponentManager.Instance.HasApplicablePath(tasktoStart))
            {
                var parentsHardDeps = LogicComponentManager.Instance.GetHardRelatedParentTasks(tasktoStart);
                if (parentsHardDeps.All(tsk => tsk.TaskState == TaskState.Completed))
                {
                    tasktoStart.Activate(true);
                    // Two service task ids carry clock meaning: activating "GameStart" starts the
                    // escape clock, and activating "GameFinish" ends the game.
                    if (tasktoStart.PresentationType == PresentationType.Service)
                    {
                        if (tasktoStart.Id == "GameStart")
                        {
                            StartEscapeTime();
                        }
                        else
                        {
                            if (tasktoStart.Id == "GameFinish")
                            {
                                FinishGame();
                            }
                        }
                    }
                }
            }
        }
    }
    #endregion

    #region Action Handler implementation
    /// <summary>
    /// Actions arriving before Start or after Stop are dropped; object ids other than the three
    /// subscribed channels are ignored. The whole dispatch runs in one update bracket.
    /// </summary>
    public void HandleAction(DispatchableAction action)
    {
        if (!_started)
            return;
        BeginUpdate();
        try
        {
            string target = action.ObjectId;
            switch (target)
            {
                case "System":
                    if (action.ActionType == ActionType.RequestTime)
                        HandleTimerTick();
                    break;

                case "GameController":
                    HandleGameControllerAction(action);
                    break;

                case "VisualTaskManager":
                    HandleVisualTaskAction(action);
                    break;
            }
        }
        finally
        {
            EndUpdate();
        }

    }
    /// <summary>
    /// Wall time since the run was started, ignoring pauses and corrections; zero whenever no game
    /// is running.
    /// </summary>
    internal TimeSpan TotalTimeElapsed
    {
        get
        {
            DateTime now = DateTime.UtcNow;
            TimeSpan elapsed = TimeSpan.FromSeconds(0);
            if (GameIsRunning)
                elapsed = now - _timeStampStartPressed;
            return elapsed;
        }
    }
    /// <summary>
    /// Example: clock started 20:00 ago, operator added two minutes, and a pause has been running
    /// for 30 s, giving 20:00 − 2:00 − 0:30 = 17:30. Before the clock starts it returns the negated
    /// corrections, so adjustments made then still shift the remaining time.
    /// </summary>
    internal TimeSpan TotalEscapeTimeElapsed
    {
        get
        {
            if (_finalEscapeTime.HasValue)
                return _finalEscapeTime.Value;

            if (_timeStampGameStart.HasValue)
                return DateTime.UtcNow - _timeStampGameStart.Value - EffectiveCorrectionTime;

            return -EffectiveCorrectionTime;
        }
    }

    /// <summary>
    /// Pure wall time since the escape clock started, ignoring pauses and corrections; frozen at
    /// the bookmark.
    /// </summary>
    internal TimeSpan WallEscapeTimeElapsed
    {
        get
        {
            if (_finalWallElapsedTime.HasValue)
                return _finalWallElapsedTime.Value;

            if (_timeStampGameStart.HasValue)
                return DateTime.UtcNow - _timeStampGameStart.Value;

            return TimeSpan.Zero;
        }
    }

    bool IsPaused => _timeStampPaused.HasValue;


    TimeSpan CurrentPauseDuration
    {
        get
        {
            if (_timeStampPaused.HasValue)
                return DateTime.UtcNow - _timeStampPaused.Value;
            return TimeSpan.Zero;
        }
    }

    /// <summary>
    /// True only while the countdown is actually moving: a run is active, the clock started, it is
    /// not finished or paused, and time remains. PauseGameTime depends on it.
    /// </summary>
    bool TimeRunning => GameIsRunning
        && _timeStampGameStart.HasValue
        && !_finalEscapeTime.HasValue
        && !IsPaused
        && RemainingTime > TimeSpan.Zero;

    /// <summary>
    /// Including the live pause duration keeps TotalEscapeTimeElapsed constant while paused,
    /// without any per-tick bookkeeping.
    /// </summary>
    TimeSpan EffectiveCorrectionTime => TotalCorrectionTime + CurrentPauseDuration;


    /// <summary>
    /// Each "System" RequestTime action lands here. Deferred activation runs first, so a GameStart
    /// or GameFinish activated this tick affects the time computed below. Then remaining time is
    /// updated, pause seconds published, timeout checked, readiness toggled, and one time-triggered
    /// component may fire.
    /// </summary>
    private void HandleTimerTick()
    {
        BeginUpdate();
        try
        {
            if (_checkTasksToActivate && GameIsRunning)
            {
                _checkTasksToActivate = false;
                TryActivateTasks();
            }

            // Truncated to whole seconds so RemainingTime only changes, and publishes, once per
            // second. Example: 60:00 max minus 17:30.4 elapsed is 42:29.6, which becomes 42:29.
            TimeSpan remTime = TimeSpan.FromSeconds((int)(MaxEscapeTime - TotalEscapeTimeElapsed).TotalSeconds);  // ganze sekunden ohne ms !
            if (remTime < TimeSpan.FromSeconds(0))
                remTime = TimeSpan.FromSeconds(0);
            RemainingTime = remTime;
            if (IsPaused)
            {
                // Publishes once per new whole pause second, because RemainingTime itself stays
                // constant while paused.
                int pauseSeconds = (int)CurrentPauseDuration.TotalSeconds;
                if (pauseSeconds != _lastPublishedPauseSecond)
                {
                    _lastPublishedPauseSecond = pauseSeconds;
                    UpdateGameInfo();
                }
            }
            // Timeout triggers only from Running; FailGame then switches to ExtendedTimeRunning,
            // so this fires once per run.
            if (GameState == GameState.Running && _remainingTime.TotalSeconds <= 0)
                FailGame();

            // Before a run, readiness is re-evaluated every tick and the state toggles between
            // Ready and ReadyToRun.
            if (GameState == GameState.Ready || GameState == GameState.ReadyToRun)
            {
                if (StartConditionsValid())
                    GameState = GameState.ReadyToRun;
                else
                    GameState = GameState.Ready;
            }

            // test clockmachine
            if (GameState == GameState.Running)
            {
                var firstComponent = _componentsToTriggerOnTime.FirstOrDefault();
                // Fires only once elapsed time is strictly past the trigger time; a component
                // whose time has already passed still waits for its own tick behind those ahead of
                // it.
                if (firstComponent is not null && TotalEscapeTimeElapsed > firstComponent.TriggerTime)
                {
                    firstComponent.LaunchOperation(0, null);
                    _componentsToTriggerOnTime.Remove(firstComponent);
                }
            }
        }
        finally
        {
            EndUpdate();
        }
    }

    // gamecontroller commands
    void HandleGameControllerAction(DispatchableAction action)
    {

        // Nested inside HandleAction's bracket; the extra level keeps the method correct when
        // called on its own.
        BeginUpdate();
        try
        {
            switch (action.ActionType)
            {
                case ActionType.StartGame:
                    StartGame();
                    break;

                case ActionType.ResetGame:
                    ResetGame();
                    break;

                case ActionType.PauseGameTime:
                    PauseGameTime();
                    break;

                case ActionType.ResumeGameTime:
                    ResumeGameTime();
                    break;

                case ActionType.UserAction_IncreaseTime:
                    // Raising the correction lowers elapsed time, so remaining time grows by one
                    // minute on the next tick; no upper or lower bound is enforced.
                    TotalCorrectionTime += TimeSpan.FromMinutes(1);
                    break;

                case ActionType.UserAction_DecreaseTime:
                    TotalCorrectionTime -= TimeSpan.FromMinutes(1);
                    break;

                case ActionType.UserAction_ToggleLanguage:
                    {
                        // A missing attribute leaves the language null, which matches no
                        // configured entry.
                        action.TryGetAttribute<string>("Language", out var language);
                        var requestedLanguage = _languages.FirstOrDefault(configured =>
                            string.Equals(configured, language, StringComparison.OrdinalIgnoreCase));
                        // Unknown languages fall back to "Default", except in forced mode with
                        // several languages, where the request is ignored so the required choice
                        // is not filled with an unlisted value.
                        if (requestedLanguage is not null)
                            _currentLanguage = requestedLanguage;
                        else if (_forceGameSettings && _languages.Length > 1)
                            break;
                        else
                            _currentLanguage = "Default";
                        UpdateGameInfo();
                        break;
                    }


                case ActionType.UserAction_ToggleSkillLevel:
                    {
                        action.TryGetAttribute<string>("SkillLevel", out var skillLevel);
                        // SetSkillLevel ignores levels that are not configured.
                        SetSkillLevel(skillLevel);
                        break;
                    }

                case ActionType.ApplyGameSettings:
                    ApplyGameSettings(action);
                    break;

                case ActionType.ApplyGameSetting:
                    ApplyGameSetting(action);
                    break;

                case ActionType.RequestGameInfo:
                    action.TryGetAttribute<string>("ConnectionId", out var connectionId);
                    UpdateGameInfo(connectionId);
                    // Also sends the readiness of unready tasks for the same connection id.
                    LogicComponentManager.Instance.NotifyUnreadyStates(connectionId);
                    break;
                default:
                    break;
            }
        }
        finally
        {
            EndUpdate();
        }

    }

    /// <summary>
    /// Static, so it reaches controller state through Instance. RequestTaskState makes every
    /// component report its state to the connection. Other actions need a TaskId of a known
    /// component, and unknown ids are ignored.
    /// </summary>
    public static void HandleVisualTaskAction(DispatchableAction action)
    {
        if (action.ActionType == ActionType.RequestTaskState)
        {
            Serilog.Log.Information(
                          "Visual task action, request all status");
            action.TryGetAttribute<string>("ConnectionId", out var connectionId);
            var allComponents = LogicComponentManager.Instance.GetAllLogicComponents();
            foreach (var component in allComponents)
                component.NotifyTaskState(connectionId);
        }
        else
        {
            if (action.TryGetAttribute<string>("TaskId", out var taskId))
            {
                var logicComponent = LogicComponentManager.Instance.GetLogicComponent(taskId);
                if (logicComponent is not null)
                {
                    Serilog.Log.Information(
                                     "Visual task action '{ActionType}' for '{taskId}'. TaskName: {TaskName}", action.ActionType, logicComponent.Id, logicComponent.Title);

                    // StartTask and TestTask are honoured only before a game and for NotActive or
                    // Ready components that support a test start. StartTask activates just that
                    // component, while TestTask starts a full run beginning at it.
                    if (action.ActionType == ActionType.UserAction_StartTask)
                    {
                        if (Instance.CanStartComponentTest
                            && logicComponent.SupportsTestStart
                            && (logicComponent.TaskState == TaskState.NotActive
                                || logicComponent.TaskState == TaskState.Ready))
                            logicComponent.Activate(false);
                    }
                    else if (action.ActionType == ActionType.UserAction_TestTask)
                    {
                        if (Instance.CanStartComponentTest
                            && logicComponent.SupportsTestStart
                            && (logicComponent.TaskState == TaskState.NotActive
                                || logicComponent.TaskState == TaskState.Ready))
                            Instance.StartGame(logicComponent);
                    }
                    else
                        logicComponent.HandleTaskAction(action);
                }
            }
        }
    }
    #endregion
    #region logic routines

    /// <summary>
    /// Publishes and logs only on an actual change, so repeated assignments of the same state are
    /// silent.
    /// </summary>
    GameState GameState
    {
        get => _gameState;
        set
        {
            if (_gameState != value)
            {
                _gameState = value;
                UpdateGameInfo();
                LogicLogger.LogGameInfo("GameControl", $">>>>>>>>>>>>> GameState Changed: {GameState}");

            }
        }
    }

    /// <summary>
    /// Publishes only when the whole-second value changes, which keeps tick traffic to one update
    /// per second.
    /// </summary>
    TimeSpan RemainingTime
    {
        get => _remainingTime;
        set
        {
            if (_remainingTime != value)
            {
                _remainingTime = value;
                UpdateGameInfo();
            }
        }
    }

    /// <summary>
    /// ExtendedTimeRunning counts as running, so tasks, completion and finishing keep working after
    /// the countdown hits zero.
    /// </summary>
    internal bool GameIsRunning =>
        _gameState == GameState.Running
        || _gameState == GameState.ExtendedTimeRunning;

    double CompletionFactor
    {
        get => _completionFactor;
        set
        {
            if (_completionFactor != value)
            {
                _completionFactor = value;
                UpdateGameInfo();
            }
        }
    }

    TimeSpan TotalCorrectionTime
    {
        get => _totalCorrectionTime;
        set
        {
            if (_totalCorrectionTime != value)
            {
                _totalCorrectionTime = value;
                UpdateGameInfo();
            }
        }
    }

    internal bool CanStartComponentTest
        => _started
        && GameState is GameState.Ready or GameState.ReadyToRun;

    /// <summary>
    /// Missing settings block the start. Ready states are refreshed and published so clients see
    /// what is missing. Only Ready or ReadyToRun can start; otherwise nothing happens. A normal
    /// start activates the "RoomStart" service task and leaves the clock stopped until "GameStart"
    /// is activated. A test start at any other component starts the clock at once.
    /// </summary>
    private void StartGame(LogicComponent? startTask = null)
    {
        if (!_started)
            return;

        if (MissingGameSettings().Any())
        {
            LogicComponentManager.Instance.UpdateTaskReadyStates();
            UpdateGameInfo();
            return;
        }

        BeginUpdate();
        try
        {

            if (GameState == GameState.Ready || GameState == GameState.ReadyToRun)
            {
                var source = EventSourceContext.Current == "Operator"
                    ? LogicLogEventKind.OperatorCommand
                    : LogicLogEventKind.Normal;
                LogicLogger.LogGameInfo("GameControl", "Run started", false, LogicLogEventKind.StartPlayer | source);
                CommandSequenceManager.Instance.Reset();
                _checkTasksToActivate = false;
                LogicComponentManager.Instance.PrepareForGameStart(startTask);
                CompletionFactor = 0;
                // The property publishes a change, but inside the bracket that only marks the
                // state for the final flush.
                RemainingTime = _maxEscapeTime;
                _timeStampStartPressed = DateTime.UtcNow;
                // Fields are written directly here; the final EndUpdate publishes the combined
                // state.
                _totalCorrectionTime = TimeSpan.FromSeconds(0);
                _timeStampGameStart = null;
                _timeStampPaused = null;
                _finalEscapeTime = null;
                _finalWallElapsedTime = null;
                _lastPublishedPauseSecond = -1;
                // Running must be set before UpdateTaskReadyStates and the first activation, since
                // both may depend on the game being live.
                GameState = GameState.Running;
                LogicComponentManager.Instance.UpdateTaskReadyStates();
                DefaultsManager.Instance.StartGame();
                var firstTask = startTask ?? LogicComponentManager.Instance.GetAllTasks()
                    .FirstOrDefault(ts => ts.PresentationType == PresentationType.Service && ts.Id == "RoomStart");
                // Starting at "RoomStart" explicitly behaves like a normal start, with the clock
                // still waiting for "GameStart".
                if (startTask is not null && startTask.Id != "RoomStart")
                    StartEscapeTime();

                firstTask?.Activate(true);
                // Rebuilt for every run in ascending TriggerTime, as HandleTimerTick relies on the
                // head being the earliest.
                _componentsToTriggerOnTime.Clear();
                _componentsToTriggerOnTime.AddRange(LogicComponentManager.Instance.GetAllLogicComponents()
                                                        .Where(ts => ts.TriggersOnGameTime).OrderBy(ts => ts.TriggerTime));

            }
        }
        finally
        {
            EndUpdate();
        }
    }

    /// <summary>
    /// Launches every component marked for game failure, then enters extended time; the clock keeps
    /// counting while remaining time stays at zero.
    /// </summary>
    void FailGame()
    {
        if (GameState == GameState.Running)
        {
            var failTasks = LogicComponentManager.Instance.GetAllLogicComponents()
                                                    .Where(ts => ts.TriggersOnGameFail);
            foreach (var failTask in failTasks)
                failTask.LaunchOperation(0, null);
            GameState = GameState.ExtendedTimeRunning;
        }
    }

    /// <summary>
    /// Freezes the times first so the final values exist when the Completed state is published.
    /// Running ends as Completed, and extended time as CompletedExtended.
    /// </summary>
    void FinishGame()
    {
        if (!_started)
            return;
        if (GameIsRunning)
        {
            BookmarkEscapeTime();
            if (GameState == GameState.Running)
                GameState = GameState.Completed;
            else
                GameState = GameState.CompletedExtended;
        }
    }

    /// <summary>
    /// A running game first passes through CompletedExtended with frozen times, so that ending is
    /// logged before returning to Ready. Skill level goes back to the first configured level, or
    /// "Normal" when none exist. ClearForcedGameSettings runs after that, so forced mode with
    /// several levels blanks it again. CalculateCompletionFactor runs last and, with the state
    /// Ready, sets 0.
    /// </summary>
    internal void ResetGame()
    {
        if (!_started)
            return;
        BeginUpdate();
        try
        {

            if (GameIsRunning)
            {
                BookmarkEscapeTime();
                GameState = GameState.CompletedExtended;
            }

            LogicLogger.Instance.ResetGameLog();
            GameState = GameState.Ready;
            _finalEscapeTime = null;
            _finalWallElapsedTime = null;
            _timeStampGameStart = null;
            _timeStampPaused = null;
            _lastPublishedPauseSecond = -1;
            _checkTasksToActivate = false;
            LogicComponentManager.Instance.ResetRouteChoices();
            SetSkillLevel(_skillLevels.FirstOrDefault() ?? "Normal", allowDefault: true);
            ClearForcedGameSettings();
            RemainingTime = _maxEscapeTime;
            TotalCorrectionTime = TimeSpan.FromSeconds(0);
            CommandSequenceManager.Instance.Reset();
            var allComponents = LogicComponentManager.Instance.GetAllLogicComponents();
            foreach (var comp in allComponents)
                comp.Reset();
            LogicComponentManager.Instance.NotifyPlayableRoute();
            _componentsToTriggerOnTime.Clear();
            DefaultsManager.Instance.ResetGame();
            ScriptAgentManager.Instance.ResetGame();
            CalculateCompletionFactor();
        }
        finally
        {
            EndUpdate();
        }
    }

    /// <summary>
    /// Overwrites the start stamp on every call; called from StartGame for test starts and from
    /// TryActivateTasks for "GameStart".
    /// </summary>
    void StartEscapeTime()
    {
        _timeStampGameStart = DateTime.UtcNow;
        UpdateGameInfo();
    }

    /// <summary>
    /// Only the first call per run counts. Both values are read before the pause is committed; the
    /// live pause is already excluded through EffectiveCorrectionTime, so the frozen value matches
    /// what was shown.
    /// </summary>
    void BookmarkEscapeTime()
    {
        if (!_finalEscapeTime.HasValue)
        {
            var escapeTime = TotalEscapeTimeElapsed;
            var wallElapsedTime = WallEscapeTimeElapsed;
            CommitPauseDuration();
            _finalEscapeTime = escapeTime;
            _finalWallElapsedTime = wallElapsedTime;
            UpdateGameInfo();
        }
    }

    /// <summary>
    /// Ignored unless the clock is actually moving, so pausing twice, pausing before the clock
    /// starts, or pausing after time ran out does nothing.
    /// </summary>
    void PauseGameTime()
    {
        if (!TimeRunning)
            return;

        _timeStampPaused = DateTime.UtcNow;
        // Starting at 0 skips a duplicate publish in the first paused second, because this method
        // already publishes.
        _lastPublishedPauseSecond = 0;
        UpdateGameInfo();
    }

    void ResumeGameTime()
    {
        if (!IsPaused)
            return;

        CommitPauseDuration();
        UpdateGameInfo();
    }

    /// <summary>
    /// Folds the finished pause into the correction total, e.g. 60 s of corrections plus a 45 s
    /// pause gives 105 s, so elapsed time stays where the pause left it.
    /// </summary>
    void CommitPauseDuration()
    {
        if (_timeStampPaused.HasValue)
        {
            _totalCorrectionTime += DateTime.UtcNow - _timeStampPaused.Value;
            _timeStampPaused = null;
        }
        _lastPublishedPauseSecond = -1;
    }

    /// <summary>
    /// Distinct keeps the first spelling of case-insensitive duplicates; null input yields an empty
    /// array.
    /// </summary>
    static string[] NormalizeSkillLevels(IEnumerable<string>? skillLevels)
        => (skillLevels ?? [])
            .Where(level => !string.IsNullOrWhiteSpace(level))
            .Select(level => level.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>
    /// Matches case-insensitively and stores the configured spelling. allowDefault yields "Normal"
    /// only when no levels are configured. Unknown or unchanged levels return early. A real change
    /// refreshes ready states, the playable route and completion, and during a run flags task
    /// activation for the next tick.
    /// </summary>
    void SetSkillLevel(string skillLevel, bool allowDefault = false)
    {
        var selected = _skillLevels.FirstOrDefault(level =>
            string.Equals(level, skillLevel, StringComparison.OrdinalIgnoreCase));
        if (selected is null && allowDefault && _skillLevels.Length == 0)
            selected = "Normal";
        if (selected is null || string.Equals(_skillLevel, selected, StringComparison.Ordinal))
            return;
        _skillLevel = selected;
        _checkTasksToActivate = GameIsRunning;
        LogicComponentManager.Instance.UpdateTaskReadyStates();
        LogicComponentManager.Instance.NotifyPlayableRoute();
        CalculateCompletionFactor();
        UpdateGameInfo();
    }

    /// <summary>
    /// Only choices with more than one option are blanked, because a single option is implicitly
    /// chosen; team values are always cleared. Outside forced mode nothing is touched.
    /// </summary>
    void ClearForcedGameSettings()
    {
        if (!_forceGameSettings)
            return;
        if (_languages.Length > 1)
            _currentLanguage = "";
        if (_skillLevels.Length > 1)
            _skillLevel = "";
        _teamCount = null;
        _teamInfo = "";
        UpdateGameInfo();
    }

    /// <summary>
    /// An invalid team range is reported on its own, even outside forced mode, because no team
    /// count could be accepted. Otherwise settings count as missing only in forced mode. Example:
    /// range 2–6 with team count 8 reports "Team count".
    /// </summary>
    internal string[] MissingGameSettings()
    {
        if (!_started)
            return [];
        if (_requestTeamCount)
        {
            if (_teamCountMinimum < 1 || _teamCountMaximum < _teamCountMinimum)
                return ["Team count range (set minimum and maximum in Designer)"];
        }
        if (!_forceGameSettings)
            return [];

        var missing = new List<string>();
        if (_languages.Length > 1 && string.IsNullOrWhiteSpace(_currentLanguage))
            missing.Add("Language");
        if (_skillLevels.Length > 1 && string.IsNullOrWhiteSpace(_skillLevel))
            missing.Add("Skill level");
        if (_requestTeamCount && (_teamCount is null
                || _teamCount < _teamCountMinimum
                || _teamCount > _teamCountMaximum))
            missing.Add("Team count");
        if (_requestTeamInfo && string.IsNullOrWhiteSpace(_teamInfo))
            missing.Add("Team info");
        return missing.ToArray();
    }

    void ApplyGameSetting(DispatchableAction action)
    {
        // Single-setting changes are accepted only before a run; a missing Setting or Value
        // attribute is ignored.
        if (!_started || (GameState != GameState.Ready && GameState != GameState.ReadyToRun))
            return;
        if (!action.TryGetAttribute<string>("Setting", out var setting)
            || !action.TryGetAttribute<string>("Value", out var value))
            return;

        switch (setting)
        {
            case "Language":
                var language = _languages.FirstOrDefault(item =>
                    string.Equals(item, value, StringComparison.OrdinalIgnoreCase));
                if (language is null)
                    return;
                _currentLanguage = language;
                break;
            case "SkillLevel":
                if (!_skillLevels.Any(item => string.Equals(item, value, StringComparison.OrdinalIgnoreCase)))
                    return;
                SetSkillLevel(value);
                break;
            case "TeamCount":
                if (!_requestTeamCount || _teamCountMinimum < 1 || _teamCountMaximum < _teamCountMinimum
                    || !int.TryParse(value, System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out var teamCount)
                    || teamCount < _teamCountMinimum || teamCount > _teamCountMaximum)
                    return;
                _teamCount = teamCount;
                break;
            case "TeamInfo":
                if (!_requestTeamInfo || string.IsNullOrWhiteSpace(value))
                    return;
                _teamInfo = value.Trim();
                break;
            default:
                return;
        }

        LogicComponentManager.Instance.UpdateTaskReadyStates();
        UpdateGameInfo();
    }

    /// <summary>
    /// All-or-nothing: every value is validated before anything changes, and any failure returns
    /// with no change. Language and skill must match when more than one is configured. A blank team
    /// count is accepted unless forced mode requires it.
    /// </summary>
    void ApplyGameSettings(DispatchableAction action)
    {
        action.TryGetAttribute<string>("Language", out var language);
        action.TryGetAttribute<string>("SkillLevel", out var skill);
        action.TryGetAttribute<string>("TeamCount", out var teamCountText);
        action.TryGetAttribute<string>("TeamInfo", out var teamInfo);
        var languageMatch = _languages
            .FirstOrDefault(value => string.Equals(value, language, StringComparison.OrdinalIgnoreCase));
        var skillMatch = _skillLevels
            .FirstOrDefault(value => string.Equals(value, skill, StringComparison.OrdinalIgnoreCase));
        int? teamCount = null;
        if (_requestTeamCount && !string.IsNullOrWhiteSpace(teamCountText))
        {
            if (!int.TryParse(teamCountText, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var parsedTeamCount)
                || _teamCountMinimum < 1 || _teamCountMaximum < _teamCountMinimum
                || parsedTeamCount < _teamCountMinimum || parsedTeamCount > _teamCountMaximum)
                return;
            teamCount = parsedTeamCount;
        }
        if (_languages.Length > 1 && languageMatch is null)
            return;
        if (_skillLevels.Length > 1 && skillMatch is null)
            return;
        if (_forceGameSettings && ((_requestTeamCount && teamCount is null)
                || (_requestTeamInfo && string.IsNullOrWhiteSpace(teamInfo))))
            return;
        if (_languages.Length > 1)
            _currentLanguage = languageMatch!;
        // Goes through SetSkillLevel so that the level change refreshes ready states, route and
        // completion.
        if (_skillLevels.Length > 1)
            SetSkillLevel(skillMatch!);
        if (_requestTeamCount)
            _teamCount = teamCount;
        if (_requestTeamInfo)
            _teamInfo = teamInfo?.Trim() ?? "";
        LogicComponentManager.Instance.UpdateTaskReadyStates();
        UpdateGameInfo();
    }

    /// <summary>
    /// Refreshes ready states before reading the flag, so each tick judges readiness on current
    /// data.
    /// </summary>
    static bool StartConditionsValid()
    {
        LogicComponentManager.Instance.UpdateTaskReadyStates();
        return !LogicComponentManager.Instance.AnyUnreadyTasks;
    }

    #endregion

    #region *** handling for gameinfo views ***

    /// <summary>
    /// Deferred while an update bracket is open. Severity compares completion with time used, and
    /// its thresholds shrink as remaining time shrinks. Example: 60 min max with 30 remaining gives
    /// time progress 0.5 and thresholds 0.025 and 0.05. Completion 0.53 is Good, 0.47 GoodRed, 0.40
    /// Bad, and 0.51 Normal.
    /// </summary>
    void UpdateGameInfo(string? connectionId = null)
    {
        if (_preventUpdate ==0)
        {
            var realProgress = (MaxEscapeTime - RemainingTime).TotalSeconds / MaxEscapeTime.TotalSeconds;
            var expProgress = 1 - realProgress;

            SeverityLevel severity;
            var health = (CompletionFactor - realProgress);
            var healthAbs = Math.Abs(health);
            if (health > 0 && healthAbs > expProgress * 0.05)
                severity = SeverityLevel.Good;
            else if (health < 0 && healthAbs > expProgress * 0.1)
                severity = SeverityLevel.Bad;
            else if (health < 0 && healthAbs > expProgress * 0.05)
                severity = SeverityLevel.GoodRed;
            else severity = SeverityLevel.Normal;

            var dtoGameInfo = new ErcBasics.Dtos.DtoGameInfo
            {
                GameState = _gameState,
                CompletionFactor = _completionFactor,
                TimeProgress = realProgress,
                RemainingTime = _remainingTime,
                CompletionHealth = severity,
                GameCorrectionTime = EffectiveCorrectionTime,
                RealElapsedTime = WallEscapeTimeElapsed,
                VirtualElapsedTime = _maxEscapeTime - _remainingTime,
                MaxEscapeTime = _maxEscapeTime,
                FinalEscapeTime = _finalEscapeTime,
                CurrentLanguage = _currentLanguage,
                Languages = _languages,
                SkillLevels = _skillLevels,
                TimeRunning = TimeRunning,
                IsPaused = IsPaused,
                SkillLevel = _skillLevel,
                RequestTeamCount = _requestTeamCount,
                TeamCountMinimum = _teamCountMinimum,
                TeamCountMaximum = _teamCountMaximum,
                RequestTeamInfo = _requestTeamInfo,
                ForceGameSettings = _forceGameSettings,
                TeamCount = _teamCount,
                TeamInfo = _teamInfo,
                MissingGameSettings = MissingGameSettings(),
                GroupStates = LogicComponentManager.Instance.GetGroupStates()
            };


            // The same snapshot goes out twice: through the event notifier, with the optional
            // connection id, and as a NotifyTaskState command carrying it under "GameInfo".
            LogicMaster.Instance.EventNotifier.NotifyGameInfo(dtoGameInfo, connectionId);
            Dictionary<string, object?> attributes = new()
            {
                { "GameInfo", dtoGameInfo }
            };
            CommandDispatcher.Instance.DispatchCommand(new DispatchableCommand("GameController", CommandType.NotifyTaskState, attributes));
        }
     

        else _stateChanged = true;
    }


    #endregion

}
