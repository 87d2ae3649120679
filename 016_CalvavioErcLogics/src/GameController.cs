/*
 * Runs a single escape-room game as one shared controller that reacts to dispatched actions.
 * Operator commands, a once-per-second system tick and visual task requests all enter through
 * HandleAction. Task completions arrive through the static TaskStateChanged event, which
 * recomputes a duration-weighted completion factor and flags follow-up tasks for the next tick to
 * activate; the GameStart and GameFinish controller tasks start the escape clock and end the run.
 * Escape time is counted from the escape start, minus a correction total that pauses and operator
 * minute changes adjust. Every state change goes through UpdateGameInfo, which waits while a
 * BeginUpdate/EndUpdate bracket is open and then publishes once to operators.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Serilog;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcControl.Dispatcher;
using Calvavio.Logging;

namespace Calvavio.ErcLogics
{
    /// <summary>
    /// Created lazily as a single instance. Between Start and Stop it is subscribed to the System,
    /// GameController and VisualTaskManager channels at priority One (and to the GameHostAlert
    /// commands), and every handler ignores input while it is not started.
    /// </summary>
    public class GameController : IActionSubscriber, ICommandSubscriber
    {
        /// <summary>
        /// Backing field for GameState. GameIsRunning treats both GameRunning and GameFailed as
        /// running, so a failed game keeps its clock and can still be finished.
        /// </summary>
        private GameState _gameState;
        private MicrophoneControl _microphone;
        /// <summary>
        /// Guards Start and Stop so repeated calls do nothing, and gates action handling, game
        /// finish, reset and settings.
        /// </summary>
        private bool _started = false;
        private TimeSpan _maxEscapeTime;
        /// <summary>
        /// Set once by BookmarkEscapeTime to freeze TotalEscapeTimeElapsed; it stays null while the
        /// clock counts.
        /// </summary>
        private TimeSpan? _finalEscapeTime;
        /// <summary>
        /// Subtracted from escape elapsed time, so a positive value gives the players more time.
        /// Committed pauses and the +1 minute action raise it. Example: 10 minutes since the escape
        /// start with 2 minutes of correction gives 8 minutes of escape elapsed time.
        /// </summary>
        private TimeSpan _totalCorrectionTime = TimeSpan.Zero;
        private TimeSpan _remainingTime;
        /// <summary>
        /// Set when a run starts, before the escape clock may start; only TotalTimeElapsed reads
        /// it.
        /// </summary>
        private DateTime _timeStampStartPressed;
        /// <summary>
        /// Null until StartEscapeTime runs. Before that, escape elapsed time is the negated
        /// correction, so remaining time equals the maximum plus any correction.
        /// </summary>
        private DateTime? _timeStampGameStart;
        /// <summary>
        /// A value here means the game is paused. The open pause counts live through
        /// CurrentPauseDuration and is folded into the correction total on resume or bookmark.
        /// </summary>
        private DateTime? _timeStampPaused;
        private TimeSpan? _finalWallElapsedTime;
        /// <summary>
        /// Total and completed task durations from the last CalculateCompletionFactor; only that
        /// method writes them.
        /// </summary>
        private TimeSpan _totalProgressDuration = TimeSpan.Zero;
        private TimeSpan _completedProgressDuration = TimeSpan.Zero;
        private double _completionFactor;
        /// <summary>
        /// Set when a task completes, and consumed on the next System1Sec tick, where
        /// TryActivateTasks runs outside the state-change handler.
        /// </summary>
        private bool _checkTasksToActivate;
        /// <summary>
        /// Nesting depth of BeginUpdate brackets. UpdateGameInfo publishes only at depth zero;
        /// otherwise it only marks _stateChanged.
        /// </summary>
        private int _preventUpdate;
        private bool _stateChanged;
        private string[] _languages;
        private string _currentLanguage;
        /// <summary>
        /// Holds the single "Normal" entry until Start replaces it with the normalized configured
        /// list, which may be empty.
        /// </summary>
        private string[] _skillLevels = ["Normal"];
        private string _skillLevel = "Normal";
        /// <summary>
        /// True only when the configuration lists at least one non-blank skill level;
        /// IsDependencyApplicable depends on it.
        /// </summary>
        private bool _hasConfiguredSkillLevels;
        private bool _requestTeamCount;
        private int _teamCountMinimum;
        private int _teamCountMaximum;
        private bool _requestTeamInfo;
        private bool _forceGameSettings;
        private int? _teamCount;
        private string _teamInfo = "";
        /// <summary>
        /// Whole pause second last published, with -1 meaning none. The tick compares against it so
        /// a paused display refreshes once per second and no more.
        /// </summary>
        private int _lastPublishedPauseSecond = -1;
        /// <summary>
        /// Created on the first read of Instance and kept for the life of the process.
        /// </summary>
        private static GameController instance = null;
        /// <summary>
        /// Game-time-triggered components, sorted by TriggerTime at game start. The tick launches
        /// and removes at most the first one per second.
        /// </summary>
        private readonly List<LogicComponent> _componentsToTriggerOnTime = new List<LogicComponent>();

        /// <summary>
        /// Subscribes to the static event, so this single instance hears every component's state
        /// change, including changes before Start and after Stop.
        /// </summary>
        private GameController()
        {
            LogicComponent.TaskStateChanged += LogicComponent_TaskStateChanged;
        }

        internal static GameController Instance
        {
            get
            {
                instance ??= new GameController();
                return instance;
            }
        }

        public string Id => "GameController";

        public SubscriberPriority Priority => SubscriberPriority.High;

        private TimeSpan MaxEscapeTime => _maxEscapeTime;

        /// <summary>
        /// Runs once until Stop. It subscribes to the action channels, loads the configuration and
        /// clears all run state inside one update bracket, so operators get a single game info
        /// message when EndUpdate runs.
        /// </summary>
        internal void Start(LogicConfiguration logicConfiguration, ResourceConfiguration resources = null)
        {
            if (_started)
            {
                return;
            }
            _started = true;

            // A microphone is created only when destinations are configured; otherwise _microphone
            // stays null and every microphone call is skipped.
            if ((logicConfiguration.MicrophoneDestinations?.Length ?? 0) > 0)
                _microphone = new MicrophoneControl(logicConfiguration, resources);

            TraceLog.Info("Start GameController");
            ActionDispatcher.Instance.Subscribe("System", this);
            ActionDispatcher.Instance.Subscribe("GameController", this);
            ActionDispatcher.Instance.Subscribe("VisualTaskManager", this);
            CommandDispatcher.Instance.Subscribe("GameHostAlert", this);

            BeginUpdate();
            try
            {
                _maxEscapeTime = logicConfiguration.GameDuration;
                // Languages are trimmed, blanks are dropped and case-insensitive duplicates are
                // removed. An empty list makes "Default" the current language.
                _languages = NormalizeSkillLevels(logicConfiguration.Languages);
                _currentLanguage = _languages.FirstOrDefault() ?? "Default";
                // Tested on the raw list before normalizing, so a list made only of blank entries
                // counts as not configured.
                _hasConfiguredSkillLevels = (logicConfiguration.SkillLevels ?? []).Any(level => !string.IsNullOrWhiteSpace(level));
                _skillLevels = NormalizeSkillLevels(logicConfiguration.SkillLevels);
                // With an empty skill list the level falls back to "Normal", which then is not an
                // entry of _skillLevels.
                _skillLevel = _skillLevels.FirstOrDefault() ?? "Normal";
                _requestTeamCount = logicConfiguration.RequestTeamCount;
                _teamCountMinimum = logicConfiguration.TeamCountMinimum;
                _teamCountMaximum = logicConfiguration.TeamCountMaximum;
                _requestTeamInfo = logicConfiguration.RequestTeamInfo;
                _forceGameSettings = logicConfiguration.ForceGameSettings;
                _teamCount = null;
                _teamInfo = "";
                // Runs after the defaults above so that, with forced settings, any setting that
                // has more than one choice is blanked and must be chosen before a start.
                ClearForcedGameSettings();
                _checkTasksToActivate = false;
                _completionFactor = 0.0;
                _timeStampGameStart = null;
                _timeStampPaused = null;
                _finalEscapeTime = null;
                _finalWallElapsedTime = null;
                _totalCorrectionTime = TimeSpan.Zero;
                _componentsToTriggerOnTime.Clear();
                // Goes through the property, so a change closes the microphone and is logged;
                // publishing waits for the bracket to end.
                GameState = GameState.Stopped; // Reset GameState
            }
            finally
            {
                EndUpdate();
            }
        }

        /// <summary>
        /// Reverses Start: it closes and drops the microphone, leaves the action channels, returns
        /// to idle and dispatches a GameStop command.
        /// </summary>
        internal void Stop()
        {
            if (!_started)
            {
                return;
            }
            _started = false;
            _microphone?.Close();
            _microphone = null;

            TraceLog.Info("Stop GameController");
            ActionDispatcher.Instance.Unsubscribe("System", this);
            ActionDispatcher.Instance.Unsubscribe("GameController", this);
            ActionDispatcher.Instance.Unsubscribe("VisualTaskManager", this);
            CommandDispatcher.Instance.Unsubscribe("GameHostAlert", this);
            GameState = GameState.Stopped;

            CommandDispatcher.Instance.DispatchCommand(
                new DispatchableCommand("GameController", CommandType.GameStop));
        }

        /// <summary>
        /// The Game Host's "Close operator panel" clears the alert it shows.
        /// </summary>
        public void HandleCommand(DispatchableCommand command)
        {
            if (command.CommandType != CommandType.CloseGameHostOperatorPanel)
                return;
            ErcControl.DataPointManager.Instance.SetDataPointValue(BuiltInObjectIds.GameHostAlert, false);
            ErcControl.DataPointManager.Instance.SetDataPointValue(BuiltInObjectIds.GameHostAlertText, "");
            ErcControl.DataPointManager.Instance.SetDataPointValue(BuiltInObjectIds.GameHostAlertLevel, SeverityLevel.None);
        }

        /// <summary>
        /// Always pair with EndUpdate in a finally block; otherwise the counter stays above zero
        /// and game info is never published again.
        /// </summary>
        private void BeginUpdate()
        {
            _preventUpdate++;
        }

        /// <summary>
        /// Publishes once, at the outermost level, if anything tried to publish during the bracket.
        /// Example: HandleAction raises the depth to 1 and HandleTimerTick to 2; a RemainingTime
        /// change marks _stateChanged; the inner EndUpdate drops the depth to 1 without publishing;
        /// the outer one reaches 0 and publishes once.
        /// </summary>
        private void EndUpdate()
        {
            // Keeps the counter from going negative on an unmatched call.
            if (_preventUpdate > 0)
            {
                _preventUpdate--;
            }
            if (_preventUpdate == 0 && _stateChanged)
            {
                _stateChanged = false;
                UpdateGameInfo();
            }
        }

        /// <summary>
        /// Handles the state change of any component.
        /// </summary>
        private void LogicComponent_TaskStateChanged(object sender, EventArgs e)
        {
            LogicComponent component = (LogicComponent)sender;
            // Group activation and microphone group routing are refreshed on every state change,
            // even when no game is running.
            LogicComponentManager.Instance.ObserveGroupActivation(component.Id);
            if (_microphone != null) {
                _microphone.UpdateGroups(LogicComponentManager.Instance.GetGroupStates());
            }

            // Completion counts only while the game is running or failed; completions between
            // runs, such as test starts, leave the factor unchanged.
            if (component.TaskState == TaskState.Completed && GameIsRunning)
            {
                CalculateCompletionFactor();
                if (GameIsRunning) // GameFinish task might already have stopped the game on sucess!
                {
                    // Activation of the next tasks waits for the next tick instead of running
                    // inside this handler.
                    _checkTasksToActivate = true;
                    // Completing a task also completes each soft-related parent task.
                    foreach (LogicComponent parentTask in LogicComponentManager.Instance.GetSoftRelatedParentTasks(component))
                    {
                        parentTask.SetCompleted();
                    }
                }
            }

            // Publishes only while started; inside a bracket UpdateGameInfo just marks the change.
            if (_started)
            {
                UpdateGameInfo();
            }
        }

        /// <summary>
        /// Computes completion as the share of allocated duration held by completed tasks on the
        /// playable route. Example: allocations of 600 s, 300 s and 300 s give a total of 1200 s;
        /// completing the 600 s task gives 0.5.
        /// </summary>
        private void CalculateCompletionFactor()
        {
            // Outside a run the factor is zero; ResetGame relies on this because it calls this
            // method after setting the state to idle.
            if (!GameIsRunning)
            {
                CompletionFactor = 0;
                return;
            }

            LogicComponent[] tasksAvailable = LogicComponentManager.Instance.GetAllTasks()
                .Where(LogicComponentManager.Instance.IsOnPlayableRoute)
                .ToArray();
            GameProgressDurationResult progress = GameProgressDurationCalculator.Calculate(
                MaxEscapeTime,
                tasksAvailable.Select(task => new GameProgressDurationInput
                {
                    Id = task.Id,
                    PresentationType = task.PresentationType,
                    EstimatedDuration = task.TypicalDuration,
                    AbsoluteDuration = task.ExperienceDuration
                }));
            _totalProgressDuration = progress.TotalAllocatedDuration;
            // A completed task with no entry in the allocation map adds nothing.
            _completedProgressDuration = TimeSpan.FromSeconds(tasksAvailable
                .Where(task => task.TaskState == TaskState.Completed)
                .Sum(task => progress.Allocations.TryGetValue(task.Id, out GameProgressDurationAllocation allocation)
                    ? allocation.CalculatedDuration.TotalSeconds
                    : 0));
            // With no allocated duration, for example no playable tasks, the factor is 0 rather
            // than the result of dividing by zero.
            if (_totalProgressDuration.TotalSeconds > 0)
            {
                CompletionFactor = Math.Clamp(
                    _completedProgressDuration.TotalSeconds / _totalProgressDuration.TotalSeconds,
                    0.0,
                    1.0);
            }
            else
            {
                CompletionFactor = 0;
            }
        }

        /// <summary>
        /// A dependency without a skill-level limit always applies. A limited one applies only when
        /// skill levels are configured and the current level matches, so with no configured levels
        /// every limited dependency is excluded.
        /// </summary>
        internal bool IsDependencyApplicable(CfgDependency dependency) =>
            !dependency.LimitSkillLevels || (_hasConfiguredSkillLevels && dependency.AppliesToSkillLevel(_skillLevel));

        /// <summary>
        /// Activates ready tasks that have an applicable path and whose hard parents are all
        /// completed, and applies the game-level effect of the controller tasks.
        /// </summary>
        private void TryActivateTasks()
        {
            // ToArray takes the list of ready tasks before any activation changes task states
            // during the loop.
            foreach (LogicComponent component in LogicComponentManager.Instance.GetAllTasks().Where(tsk => tsk.TaskState == TaskState.Inactive).ToArray())
            {
                if (LogicComponentManager.Instance.HasApplicablePath(component))
                {
                    // A task with no hard parents passes, because All over an empty sequence is
                    // true.
                    if (LogicComponentManager.Instance.GetHardRelatedParentTasks(component).All(tsk => tsk.TaskState == TaskState.Completed))
                    {
                        component.Activate(true);
                        // Controller tasks act on the game itself by Id: GameStart starts the
                        // escape clock and GameFinish ends the run.
                        if (component.PresentationType == PresentationType.System)
                        {
                            if (component.Id == "GameStart")
                            {
                                StartEscapeTime();
                            }
                            else if (component.Id == "GameFinish")
                            {
                                FinishGame();
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Routes by ObjectId and ignores unknown ids. The bracket merges everything one action
        /// changes into a single publish.
        /// </summary>
        public void HandleAction(DispatchableAction action)
        {
            if (!_started)
            {
                return;
            }
            BeginUpdate();
            try
            {
                switch (action.ObjectId)
                {
                    case "System":
                        if (action.ActionType == ActionType.System1Sec)
                        {
                            HandleTimerTick();
                        }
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
                EndUpdate(); // trigger game info
            }
        }

        /// <summary>
        /// Real time since start was pressed, with no pause correction; zero unless the game is
        /// running or failed.
        /// </summary>
        internal TimeSpan TotalTimeElapsed
        {
            get
            {
                DateTime timeStampNow = DateTime.UtcNow;
                var timePlaying = TimeSpan.FromSeconds(0);
                if (GameIsRunning)
                {
                    timePlaying = timeStampNow - _timeStampStartPressed;
                }
                return timePlaying;
            }
        }

        /// <summary>
        /// Before the escape start this is the negated correction. Example: adding 1 minute before
        /// the start gives -1 minute elapsed, so a 60 minute game shows 61 minutes remaining.
        /// </summary>
        internal TimeSpan TotalEscapeTimeElapsed
        {
            get
            {
                if (_finalEscapeTime.HasValue) return _finalEscapeTime.Value;
                return _timeStampGameStart.HasValue
                    ? DateTime.UtcNow - _timeStampGameStart.Value - EffectiveCorrectionTime
                    : -EffectiveCorrectionTime;
            }
        }

        /// <summary>
        /// Real time since the escape start, with no correction, frozen by BookmarkEscapeTime.
        /// </summary>
        internal TimeSpan WallEscapeTimeElapsed
        {
            get
            {
                if (_finalWallElapsedTime.HasValue) return _finalWallElapsedTime.Value;
                return _timeStampGameStart.HasValue
                    ? DateTime.UtcNow - _timeStampGameStart.Value
                    : TimeSpan.Zero;
            }
        }

        private bool IsPaused => _timeStampPaused.HasValue;

        /// <summary>
        /// The clock counts only while the game is running or failed, the escape has started, no
        /// final time is set, it is not paused and time remains. PauseGameTime requires all of
        /// these.
        /// </summary>
        private bool TimeRunning => GameIsRunning && _timeStampGameStart.HasValue && !_finalEscapeTime.HasValue && !IsPaused && RemainingTime > TimeSpan.Zero;

        /// <summary>
        /// Grows while paused, which keeps escape elapsed time constant during a pause.
        /// </summary>
        private TimeSpan CurrentPauseDuration => _timeStampPaused.HasValue ? DateTime.UtcNow - _timeStampPaused.Value : TimeSpan.Zero;

        /// <summary>
        /// Example: 2 minutes of committed correction plus 30 seconds of the open pause subtracts
        /// 2:30 from escape time.
        /// </summary>
        private TimeSpan EffectiveCorrectionTime => TotalCorrectionTime + CurrentPauseDuration;

        /// <summary>
        /// Runs once per System1Sec tick. It activates pending tasks, updates remaining time, fails
        /// a game that runs out of time, moves between idle and ready, and fires time-triggered
        /// components.
        /// </summary>
        private void HandleTimerTick()
        {
            BeginUpdate();
            try
            {
                if (_checkTasksToActivate && GameIsRunning) // Ensure CompletionFactor of CompletedState tasks used in parent checks is up to date.
                {
                    _checkTasksToActivate = false;
                    TryActivateTasks();
                }

                // The cast truncates toward zero, giving whole seconds. Example: 3600 s maximum
                // minus 125.7 s elapsed is 3474.3 s, which becomes 3474 s; a negative result is
                // clamped to zero below.
                TimeSpan timeLeft = TimeSpan.FromSeconds((int)(MaxEscapeTime - TotalEscapeTimeElapsed).TotalSeconds);
                if (timeLeft < TimeSpan.FromSeconds(0))
                {
                    timeLeft = TimeSpan.FromSeconds(0);
                }
                // The setter publishes only when the whole-second value changes.
                RemainingTime = timeLeft;

                // While paused, remaining time stays fixed, so this publishes once per new pause
                // second to keep the pause duration live for operators.
                if (IsPaused)
                {
                    int pauseSeconds = (int)CurrentPauseDuration.TotalSeconds;
                    if (pauseSeconds != _lastPublishedPauseSecond)
                    {
                        _lastPublishedPauseSecond = pauseSeconds;
                        UpdateGameInfo();
                    }
                }

                // Only GameRunning fails. GameFailed still counts as running, so play can continue
                // and FinishGame later marks it finished.
                if (GameState == GameState.Running && _remainingTime.TotalSeconds <= 0)
                {
                    FailGame();
                }

                // Between runs the state is set each tick to ready or idle, based on whether all
                // tasks are ready.
                if ((GameState == GameState.Stopped) || (GameState == GameState.Ready))
                {
                    if (StartConditionsValid())
                    {
                        GameState = GameState.Ready;
                    }
                    else
                    {
                        GameState = GameState.Stopped;
                    }
                }

                if (GameState == GameState.Running)
                {
                    // Only the earliest pending component is checked, so components with the same
                    // trigger time fire on consecutive ticks. The comparison uses corrected escape
                    // time, so pauses and added minutes delay triggers.
                    LogicComponent triggerTime = _componentsToTriggerOnTime.FirstOrDefault();
                    if (triggerTime != null && TotalEscapeTimeElapsed > triggerTime.TriggerTime)
                    {
                        triggerTime.LaunchOperation(0);
                        _componentsToTriggerOnTime.Remove(triggerTime);
                    }
                }
            }
            finally
            {
                EndUpdate();
            }
        }

        /// <summary>
        /// Handles operator commands sent to the GameController channel.
        /// </summary>
        private void HandleGameControllerAction(DispatchableAction action)
        {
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
                    case ActionType.PauseTime:
                        PauseGameTime();
                        break;
                    case ActionType.ResumeTime:
                        ResumeGameTime();
                        break;
                    case ActionType.IncreaseCorrectionTime:
                        // Adding a minute of correction lowers escape elapsed time, so remaining
                        // time rises by a minute on the next tick. Decreasing can make the
                        // correction negative.
                        TotalCorrectionTime += TimeSpan.FromMinutes(1);
                        break;
                    case ActionType.DecreaseCorrectionTime:
                        TotalCorrectionTime -= TimeSpan.FromMinutes(1);
                        break;
                    // A language that is not configured, including a missing attribute, falls back
                    // to "Default". With forced settings and several languages, the request is
                    // ignored instead, so a required choice is not overwritten.
                    case ActionType.SetLanguage:
                        action.TryGetAttribute("Language", out string language);
                        string configuredLanguage = _languages.FirstOrDefault(value =>
                            string.Equals(value, language, StringComparison.OrdinalIgnoreCase));
                        if (configuredLanguage != null)
                        {
                            _currentLanguage = configuredLanguage;
                        }
                        else if (_forceGameSettings && _languages.Length > 1)
                        {
                            break;
                        }
                        else
                        {
                            _currentLanguage = "Default";
                        }
                        UpdateGameInfo();
                        break;
                    case ActionType.SetSkillLevel:
                        action.TryGetAttribute("SkillLevel", out string skillLevel);
                        SetSkillLevel(skillLevel);
                        break;
                    case ActionType.SetGameSettings:
                        ApplyGameSettings(action);
                        break;
                    case ActionType.SetGameSetting:
                        ApplyGameSetting(action);
                        break;
                    case ActionType.RequestAllStatus:
                        // The status reply and the unready-state notices go to the requesting
                        // connection id.
                        action.TryGetAttribute("ConnectionId", out string consumerId);  // might be null!
                        UpdateGameInfo(consumerId);
                        LogicComponentManager.Instance.NotifyUnreadyStates(consumerId);
                        break;

                    // These types are accepted on this channel and do nothing; test and task
                    // starts act through the VisualTaskManager channel.
                    case ActionType.StartTaskTest:
                        break;
                    case ActionType.StartTask:
                        break;
                    case ActionType.LogEvent:
                        break;
                    case ActionType.LogStatus: // Nothing to do, Comes from master or RemoteControl
                        break;
                }
            }
            finally
            {
                EndUpdate(); // trigger game info
            }
        }

        /// <summary>
        /// Static and uses Instance. A task-state request re-sends every component's state and the
        /// emergency control state. Otherwise the TaskId goes first to the emergency manager, and
        /// only ids it does not handle reach a matching logic component.
        /// </summary>
        public static void HandleVisualTaskAction(DispatchableAction action)
        {
            if (action.ActionType == ActionType.RequestTaskState)
            {
                Log.Information("Visual task action, request all status");
                action.TryGetAttribute("ConnectionId", out var connectionId); // might be null!
                foreach (LogicComponent component in LogicComponentManager.Instance.GetAllLogicComponents())
                {
                    component.NotifyTaskState(connectionId);
                }
                LogicMaster.Instance.EmergencyControls?.Notify(connectionId);
            }
            else if (action.TryGetAttribute("TaskId", out string objectId) &&
                LogicMaster.Instance.EmergencyControls?.HandleOperatorAction(objectId, action.ActionType) == true)
            {
                // The emergency manager owns its named override and trigger controls.
            }
            else if (action.TryGetAttribute("TaskId", out string taskId)
                && LogicComponentManager.Instance.GetLogicComponent(taskId) is LogicComponent component)
            {
                Log.Information("Visual task action '{ActionType}' for '{taskId}'. TaskName: {TaskName}", action.ActionType, component.Id, component.Title);
                if (action.ActionType == ActionType.StartTaskTest)
                {
                    // A test start is allowed only between runs and only for a component that
                    // supports it in the Unready or Inactive state. Activate(false) is
                    // used here, while normal game flow activates with true.
                    if (Instance.CanStartComponentTest && component.SupportsTestStart &&
                        component.TaskState is TaskState.Unready or TaskState.Inactive)
                    {
                        component.Activate(false);
                    }
                }
                else if (action.ActionType == ActionType.StartTask)
                {
                    if (Instance.CanStartComponentTest && component.SupportsTestStart &&
                        component.TaskState is TaskState.Unready or TaskState.Inactive)
                    {
                        // Starts a whole run that begins at this component instead of RoomStart.
                        Instance.StartGame(component);
                    }
                }
                else
                {
                    // Every other action type is passed to the component itself.
                    component.HandleTaskAction(action);
                }
            }
        }

        /// <summary>
        /// On a real change, leaving the running or failed states closes the microphone, then the
        /// new state is published and logged.
        /// </summary>
        private GameState GameState
        {
            get { return _gameState; }
            set
            {
                if (_gameState != value)
                {
                    _gameState = value;
                    if (!GameIsRunning)
                    {
                        _microphone?.Close();
                    }
                    UpdateGameInfo();
                    LogicLogger.LogGameInfo("GameControl", $">>>>>>>>>>>>> GameState Changed: {GameState}");
                }
            }
        }

        /// <summary>
        /// Publishes only on change; the tick sets whole seconds, so this happens at most once per
        /// second.
        /// </summary>
        private TimeSpan RemainingTime
        {
            get { return _remainingTime; }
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
        /// Failed counts as running so the clock, completion tracking and finish handling keep
        /// working after time runs out.
        /// </summary>
        internal bool GameIsRunning
        {
            get
            {
                if (_gameState == GameState.Running || _gameState == GameState.RunningFailed)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Any change in the exact double value is published.
        /// </summary>
        private double CompletionFactor
        {
            get { return _completionFactor; }
            set
            {
                if (_completionFactor != value)
                {
                    _completionFactor = value;
                    UpdateGameInfo();
                }
            }
        }

        /// <summary>
        /// The setter publishes on change. CommitPauseDuration and StartGame write the field
        /// directly without publishing.
        /// </summary>
        private TimeSpan TotalCorrectionTime
        {
            get { return _totalCorrectionTime; }
            set
            {
                if (_totalCorrectionTime != value)
                {
                    _totalCorrectionTime = value;
                    UpdateGameInfo();
                }
            }
        }

        /// <summary>
        /// Test starts, full starts and start checks are allowed only while started and between
        /// runs.
        /// </summary>
        internal bool CanStartComponentTest => _started && GameState is GameState.Stopped or GameState.Ready;

        /// <summary>
        /// With checkOnly set, it reports the active start overrides without starting, and returns
        /// an empty list when a start is not possible. Otherwise it starts with the confirmed
        /// override ids.
        /// </summary>
        public static DtoStartGameResult RequestGameStart(string[] confirmedOverrideIds, bool checkOnly = false)
        {
            if (checkOnly)
            {
                var activeOverrides = Instance.CanStartComponentTest
                    ? LogicMaster.Instance.EmergencyControls?.GetActiveStartOverrides()
                    : null;
                return new DtoStartGameResult { ActiveOverrides = activeOverrides ?? [] };
            }
            return Instance.StartGame(confirmedOverrideIds: confirmedOverrideIds);
        }

        /// <summary>
        /// Checks three gates in order: the state allows a start, no game settings are missing, and
        /// no emergency start overrides remain unconfirmed. Failing any gate returns a result with
        /// Started false.
        /// </summary>
        private DtoStartGameResult StartGame(
            LogicComponent startTask = null, string[] confirmedOverrideIds = null)
        {
            if (!CanStartComponentTest)
            {
                return new DtoStartGameResult();
            }
            // Refreshes ready states and publishes so operators see what is missing.
            if (MissingGameSettings().Any())
            {
                LogicComponentManager.Instance.UpdateTaskReadyStates();
                UpdateGameInfo();
                return new DtoStartGameResult();
            }
            EmergencyControlManager emergencyControls = LogicMaster.Instance.EmergencyControls;
            var overrides = emergencyControls?.GetActiveStartOverrides() ?? [];
            if (overrides.Length > 0)
            {
                var confirmed = (confirmedOverrideIds ?? []).ToHashSet(StringComparer.Ordinal);
                // Any override held by an emergency button, or whose id is not confirmed by exact
                // ordinal match, blocks the start. Example: overrides A and B with only A
                // confirmed returns both.
                if (overrides.Any(item => item.HeldByEmergencyButton || !confirmed.Contains(item.Id)))
                {
                    return new DtoStartGameResult { ActiveOverrides = overrides };
                }
                // Once every override is confirmed and none is held, they are cleared and the
                // start proceeds.
                emergencyControls.ClearStartOverrides();
            }

            BeginUpdate();
            try
            {
                if ((GameState == GameState.Stopped) || (GameState == GameState.Ready))
                {
                    // The start log entry adds the Test kind when the current event source is
                    // "Operator".
                    LogicLogger.LogGameInfo("GameControl", "Run started", eventKind: LogicLogEventKind.RunStarted |
                        (EventSourceContext.Current == "Operator" ? LogicLogEventKind.Test : LogicLogEventKind.None));
                    CommandSequenceManager.Instance.Reset();
                    _checkTasksToActivate = false;
                    // Components are prepared with the chosen start task, which may be null.
                    LogicComponentManager.Instance.PrepareForGameStart(startTask);
                    CompletionFactor = 0;
                    RemainingTime = _maxEscapeTime;
                    _timeStampStartPressed = DateTime.UtcNow;
                    // The field is written directly; the surrounding bracket publishes the new
                    // state at its end.
                    _totalCorrectionTime = TimeSpan.FromSeconds(0);
                    _timeStampGameStart = null;
                    _timeStampPaused = null;
                    _finalEscapeTime = null;
                    _finalWallElapsedTime = null;
                    _lastPublishedPauseSecond = -1;
                    GameState = GameState.Running; // Game will actually start on GodMode start tick
                    LogicComponentManager.Instance.UpdateTaskReadyStates();

                    DefaultsManager.Instance.StartGame();

                    // Without a chosen start task, the run begins at the controller task with Id
                    // RoomStart; if no such task exists, nothing is activated.
                    LogicComponent firstTaskToRun = startTask ?? LogicComponentManager.Instance.GetAllTasks()
                        .FirstOrDefault(ts => (ts.PresentationType == PresentationType.System) && (ts.Id == "RoomStart"));

                    // A run that starts at another chosen task starts the escape clock here at
                    // once.
                    if (startTask != null && startTask.Id != "RoomStart") // RoomStart already starts escape time
                    {
                        StartEscapeTime();
                    }

                    firstTaskToRun?.Activate(true);

                    _componentsToTriggerOnTime.Clear();
                    // Time-triggered components are collected at each start, sorted by ascending
                    // TriggerTime.
                    _componentsToTriggerOnTime.AddRange(LogicComponentManager.Instance.GetAllLogicComponents().Where(ts => ts.TriggersOnGameTime).OrderBy(ts => ts.TriggerTime));
                }
            }
            finally
            {
                EndUpdate(); // trigger game info
            }
            return new DtoStartGameResult { Started = true };
        }

        /// <summary>
        /// Only a running game can fail. Fail-triggered components launch before the state changes.
        /// </summary>
        private void FailGame()
        {
            if (GameState == GameState.Running)
            {
                foreach (LogicComponent component in LogicComponentManager.Instance.GetAllLogicComponents().Where(ts => ts.TriggersOnGameFail))
                {
                    component.LaunchOperation(0);
                }
                GameState = GameState.RunningFailed;
            }
        }

        /// <summary>
        /// Freezes escape time. A running game becomes Solved; a failed one becomes Finished.
        /// </summary>
        private void FinishGame()
        {
            if (!_started)
            {
                return;
            }
            if (GameIsRunning)
            {
                BookmarkEscapeTime();
                if (GameState == GameState.Running)
                {
                    GameState = GameState.FinishedSuccess;
                }
                else
                {
                    GameState = GameState.FinishedFailed;
                }
            }
        }

        /// <summary>
        /// Invokes the reset callback, then closes the microphone and restores every piece of run
        /// state, component and helper manager inside one bracket.
        /// </summary>
        internal void ResetGame()
        {
            if (!_started)
            {
                return;
            }
            LogicMaster.Instance.OnGameReset?.Invoke();

            _microphone?.Close();
            BeginUpdate();
            try
            {
                // An interrupted run is bookmarked and logged as finished before the game log is
                // reset.
                if (GameIsRunning)
                {
                    BookmarkEscapeTime();
                    GameState = GameState.FinishedFailed;
                }

                LogicLogger.Instance.ResetGameLog();

                GameState = GameState.Stopped; // CompletionFactor & TimeIndicator will be updated later on
                _finalEscapeTime = null;
                _finalWallElapsedTime = null;
                _timeStampGameStart = null;
                _timeStampPaused = null;
                _lastPublishedPauseSecond = -1;
                _checkTasksToActivate = false;
                LogicComponentManager.Instance.ResetRouteChoices();
                // allowDefault lets an empty skill list return to "Normal". With forced settings
                // and several levels, ClearForcedGameSettings blanks the level again straight
                // after.
                SetSkillLevel(_skillLevels.FirstOrDefault() ?? "Normal", true);
                ClearForcedGameSettings();
                RemainingTime = _maxEscapeTime;
                TotalCorrectionTime = TimeSpan.FromSeconds(0);
                CommandSequenceManager.Instance.Reset();
                foreach (LogicComponent component in LogicComponentManager.Instance.GetAllLogicComponents())
                {
                    component.Reset();
                }
                LogicComponentManager.Instance.NotifyPlayableRoute();
                _componentsToTriggerOnTime.Clear();

                DefaultsManager.Instance.ResetGame();
                LogicMaster.Instance.EmergencyControls?.Reset();
                ScriptAgentManager.Instance.ResetGame();
                // The state is idle here, so this sets the completion factor to zero.
                CalculateCompletionFactor();
            }
            finally
            {
                EndUpdate(); // trigger game info
            }
        }

        /// <summary>
        /// Anchors the escape clock. The correction total is kept, so minutes added before the
        /// start still count.
        /// </summary>
        private void StartEscapeTime()
        {
            _timeStampGameStart = DateTime.UtcNow;
            UpdateGameInfo();
        }

        /// <summary>
        /// Only the first call records anything. Both times are read before the open pause is
        /// committed; the committed total yields the same values afterwards, so the snapshot is
        /// consistent.
        /// </summary>
        private void BookmarkEscapeTime()
        {
            if (!_finalEscapeTime.HasValue)
            {
                TimeSpan elapsed = TotalEscapeTimeElapsed;
                TimeSpan wallElapsed = WallEscapeTimeElapsed;
                CommitPauseDuration();
                _finalEscapeTime = elapsed;
                _finalWallElapsedTime = wallElapsed;
                UpdateGameInfo();
            }
        }

        /// <summary>
        /// Pausing is ignored unless the clock is actually counting.
        /// </summary>
        private void PauseGameTime()
        {
            if (!TimeRunning)
            {
                return;
            }

            _timeStampPaused = DateTime.UtcNow;
            // Starting at 0 keeps the tick from republishing during the first pause second.
            _lastPublishedPauseSecond = 0;
            UpdateGameInfo();
        }

        /// <summary>
        /// Resuming adds the pause to the correction total, which keeps remaining time where the
        /// pause left it.
        /// </summary>
        private void ResumeGameTime()
        {
            if (!IsPaused)
            {
                return;
            }

            CommitPauseDuration();
            UpdateGameInfo();
        }

        /// <summary>
        /// Example: a 45 second pause on top of 60 seconds of correction makes the total 105
        /// seconds. It always resets the published pause second.
        /// </summary>
        private void CommitPauseDuration()
        {
            if (_timeStampPaused.HasValue)
            {
                _totalCorrectionTime += DateTime.UtcNow - _timeStampPaused.Value;
                _timeStampPaused = null;
            }
            _lastPublishedPauseSecond = -1;
        }

        /// <summary>
        /// Used for both languages and skill levels. Example: [" Easy", "easy", "", "Hard"] becomes
        /// ["Easy", "Hard"], keeping the first spelling of each duplicate.
        /// </summary>
        private static string[] NormalizeSkillLevels(IEnumerable<string> skillLevels) =>
            (skillLevels ?? []).Where(level => !string.IsNullOrWhiteSpace(level)).Select(level => level.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

        /// <summary>
        /// Matches case-insensitively and stores the configured spelling; unknown levels are
        /// ignored. A real change re-evaluates ready states, the playable route and completion,
        /// because dependencies limited to a skill level may change.
        /// </summary>
        private void SetSkillLevel(string skillLevel, bool allowDefault = false)
        {
            string selected = _skillLevels.FirstOrDefault(level => string.Equals(level, skillLevel, StringComparison.OrdinalIgnoreCase));
            if (selected == null && allowDefault && _skillLevels.Length == 0)
            {
                selected = "Normal";
            }
            if (selected == null || string.Equals(_skillLevel, selected, StringComparison.Ordinal))
            {
                return;
            }

            _skillLevel = selected;
            // Activation of tasks is rechecked only during a run.
            _checkTasksToActivate = GameIsRunning;
            LogicComponentManager.Instance.UpdateTaskReadyStates();
            LogicComponentManager.Instance.NotifyPlayableRoute();
            CalculateCompletionFactor();
            UpdateGameInfo();
        }

        /// <summary>
        /// Does nothing unless settings are forced. Otherwise it blanks every multi-choice setting
        /// and the team entries so each run needs fresh input.
        /// </summary>
        private void ClearForcedGameSettings()
        {
            if (!_forceGameSettings)
            {
                return;
            }
            // A single language or skill level is kept, because there is nothing to choose.
            if (_languages.Length > 1)
            {
                _currentLanguage = "";
            }
            if (_skillLevels.Length > 1)
            {
                _skillLevel = "";
            }
            _teamCount = null;
            _teamInfo = "";
            UpdateGameInfo();
        }

        /// <summary>
        /// Returns readable labels for settings that block a start. An invalid team count range
        /// blocks the start even without forced settings; the other checks apply only when settings
        /// are forced.
        /// </summary>
        internal string[] MissingGameSettings()
        {
            if (!_started)
            {
                return [];
            }
            // A team count range is valid only when the minimum is at least 1 and the maximum is
            // not below it.
            if (_requestTeamCount && (_teamCountMinimum < 1 || _teamCountMaximum < _teamCountMinimum))
            {
                return ["Team count range (set minimum and maximum in Designer)"];
            }
            if (!_forceGameSettings)
            {
                return [];
            }

            var missing = new List<string>();
            if (_languages.Length > 1 && string.IsNullOrWhiteSpace(_currentLanguage))
            {
                missing.Add("Language");
            }
            if (_skillLevels.Length > 1 && string.IsNullOrWhiteSpace(_skillLevel))
            {
                missing.Add("Skill level");
            }
            // A team count that is missing or outside the inclusive range counts as missing.
            if (_requestTeamCount && (_teamCount == null || _teamCount < _teamCountMinimum || _teamCount > _teamCountMaximum))
            {
                missing.Add("Team count");
            }
            if (_requestTeamInfo && string.IsNullOrWhiteSpace(_teamInfo))
            {
                missing.Add("Team info");
            }
            return [.. missing];
        }

        /// <summary>
        /// Sets one named setting, only between runs. Any invalid name or value is ignored without
        /// a message.
        /// </summary>
        private void ApplyGameSetting(DispatchableAction action)
        {
            if (!_started || (GameState is not GameState.Stopped and not GameState.Ready) ||
                !action.TryGetAttribute("Setting", out string setting) || !action.TryGetAttribute("Value", out string value))
            {
                return;
            }

            switch (setting)
            {
                case "Language":
                    string language = _languages.FirstOrDefault(item => string.Equals(item, value, StringComparison.OrdinalIgnoreCase));
                    if (language == null) return;
                    _currentLanguage = language;
                    break;
                case "SkillLevel":
                    if (!_skillLevels.Any(item => string.Equals(item, value, StringComparison.OrdinalIgnoreCase))) return;
                    SetSkillLevel(value);
                    break;
                case "TeamCount":
                    // NumberStyles.None accepts digits only, so "3" is accepted while " 3", "+3"
                    // and "-3" are rejected.
                    if (!_requestTeamCount || _teamCountMinimum < 1 || _teamCountMaximum < _teamCountMinimum ||
                        !int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int teamCount) ||
                        teamCount < _teamCountMinimum || teamCount > _teamCountMaximum)
                    {
                        return;
                    }
                    _teamCount = teamCount;
                    break;
                case "TeamInfo":
                    if (!_requestTeamInfo || string.IsNullOrWhiteSpace(value)) return;
                    _teamInfo = value.Trim();
                    break;
                default:
                    return;
            }
            LogicComponentManager.Instance.UpdateTaskReadyStates();
            UpdateGameInfo();
        }

        /// <summary>
        /// Validates every value before assigning any, so one bad value rejects the whole request.
        /// Example: with two languages and no Language attribute, nothing is changed.
        /// </summary>
        private void ApplyGameSettings(DispatchableAction action)
        {
            action.TryGetAttribute("Language", out string language);
            action.TryGetAttribute("SkillLevel", out string skill);
            action.TryGetAttribute("TeamCount", out string teamCountValue);
            action.TryGetAttribute("TeamInfo", out string teamInfo);
            string selectedLanguage = _languages.FirstOrDefault(value => string.Equals(value, language, StringComparison.OrdinalIgnoreCase));
            string selectedSkill = _skillLevels.FirstOrDefault(value => string.Equals(value, skill, StringComparison.OrdinalIgnoreCase));
            int? selectedTeamCount = null;
            // A blank team count skips parsing and stays null; with forced settings the check
            // below then rejects the request.
            if (_requestTeamCount && !string.IsNullOrWhiteSpace(teamCountValue))
            {
                if (!int.TryParse(teamCountValue, NumberStyles.None, CultureInfo.InvariantCulture, out int value) ||
                    _teamCountMinimum < 1 || _teamCountMaximum < _teamCountMinimum || value < _teamCountMinimum || value > _teamCountMaximum)
                {
                    return;
                }
                selectedTeamCount = value;
            }
            // A single-choice or empty list needs no selection.
            if (_languages.Length > 1 && selectedLanguage == null) return;
            if (_skillLevels.Length > 1 && selectedSkill == null) return;
            if (_forceGameSettings && ((_requestTeamCount && selectedTeamCount == null) ||
                (_requestTeamInfo && string.IsNullOrWhiteSpace(teamInfo)))) return;

            // Only settings that offer a choice or are requested are written.
            if (_languages.Length > 1)
            {
                _currentLanguage = selectedLanguage;
            }
            if (_skillLevels.Length > 1)
            {
                SetSkillLevel(selectedSkill);
            }
            if (_requestTeamCount)
            {
                _teamCount = selectedTeamCount;
            }
            if (_requestTeamInfo)
            {
                _teamInfo = teamInfo?.Trim() ?? "";
            }
            LogicComponentManager.Instance.UpdateTaskReadyStates();
            UpdateGameInfo();
        }

        /// <summary>
        /// Refreshes ready states first so the unready flag reflects the current skill level and
        /// settings.
        /// </summary>
        private static bool StartConditionsValid()
        {
            LogicComponentManager.Instance.UpdateTaskReadyStates();
            return !LogicComponentManager.Instance.AnyUnreadyTasks;
        }

        /// <summary>
        /// Republishes so emergency messages and button states reach operators.
        /// </summary>
        internal void NotifyEmergencyWarningChanged()
        {
            if (_started) UpdateGameInfo();
        }

        /// <summary>
        /// Ignored without a microphone. Opening uses the current group states; a close with no
        /// pressId closes everything, and with a pressId releases only that owner's press.
        /// </summary>
        public static void SetMicrophone(string owner, string pressId,
            string destinationId, bool open)
        {
            GameController instance = Instance;
            MicrophoneControl microphone = instance._microphone;
            if (microphone == null)
            {
                return;
            }
            if (open)
            {
                microphone.Open(owner, pressId, destinationId,
                    LogicComponentManager.Instance.GetGroupStates());
            }
            else if (pressId == null)
            {
                microphone.Close();
            }
            else
            {
                microphone.Release(owner, pressId);
            }
            instance.UpdateGameInfo();
        }

        /// <summary>
        /// Acts only while a destination is active.
        /// </summary>
        public static void DisconnectMicrophone(string owner)
        {
            GameController instance = Instance;
            if (instance._microphone?.ActiveDestinationId == null) return;
            instance._microphone.Disconnect(owner);
            instance.UpdateGameInfo();
        }

        /// <summary>
        /// Builds a full game snapshot, sends it to the event notifier for the given connection,
        /// and pushes it as a PushGameStatus command. Inside a bracket it only marks the state as
        /// changed.
        /// </summary>
        private void UpdateGameInfo(string connectionId = null)
        {
            if (_preventUpdate == 0)
            {
                // Fraction of the maximum time used. Example: a 3600 s game with 2700 s remaining
                // gives 0.25, leaving 0.75.
                var timeProgress = (MaxEscapeTime - _remainingTime).TotalSeconds / MaxEscapeTime.TotalSeconds;
                var timeRemainingFactor = 1 - timeProgress;
                var diffFactor = CompletionFactor - timeProgress;
                var diffFactorAbs = Math.Abs(diffFactor);
                SeverityLevel completionHealth;
                // Completion more than 5% of the remaining fraction ahead of time gives Error.
                // Example: completion 0.4 against 0.25 gives 0.15, which exceeds 0.0375. Being
                // behind by less than 10% of the remaining fraction gives Advanced: 0.2 against
                // 0.25 gives 0.05, below 0.075. Other cases fall through to the later branches.
                if (diffFactor > 0 && diffFactorAbs > timeRemainingFactor * 0.05)
                {
                    completionHealth = SeverityLevel.Alarm;
                }
                else if (diffFactor < 0 && diffFactorAbs < timeRemainingFactor * 0.1)
                {
                    completionHealth = SeverityLevel.Warning;
                }
                else if (diffFactor < 0 && diffFactorAbs < timeRemainingFactor * 0.05)
                {
                    completionHealth = SeverityLevel.Good;
                }
                else
                {
                    completionHealth = SeverityLevel.Normal;
                }

                EmergencyControlManager emergencyControls = LogicMaster.Instance.EmergencyControls;
                // The reported correction includes the open pause. The virtual elapsed time comes
                // from the whole-second remaining time, while the real elapsed time is uncorrected
                // wall time.
                DtoGameInfo gameInfo = new DtoGameInfo
                {
                    GameState = _gameState,
                    CompletionFactor = _completionFactor,
                    TimeProgress =  timeProgress,
                    RemainingTime = _remainingTime,
                    CompletionHealth = completionHealth,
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
                    GroupStates = LogicComponentManager.Instance.GetGroupStates(),
                    ActiveMicrophoneDestinationId = _microphone?.ActiveDestinationId,
                    EmergencyMessages = emergencyControls?.EmergencyMessages ?? [],
                    PressedEmergencyButtonIds = emergencyControls?.PressedEmergencyButtonIds ?? [],
                    ReleasedEmergencyButtonIds = emergencyControls?.ReleasedEmergencyButtonIds ?? []
                };

                // The same snapshot goes both to the notifier and into the dispatched command's
                // properties.
                LogicMaster.Instance.EventNotifier.NotifyGameInfo(gameInfo, connectionId);
                var properties = new Dictionary<string, object> { { "GameInfo", gameInfo } };
                CommandDispatcher.Instance.DispatchCommand(new DispatchableCommand("GameController", CommandType.PushGameStatus, properties));
            }
            else
            {
               // EndUpdate publishes once when the outermost bracket closes.
               _stateChanged = true;
            }
        }

    }
}
