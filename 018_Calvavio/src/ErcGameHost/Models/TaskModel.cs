/*
 * Models one configured logic component as a host-screen tile. The constructor copies its
 * CfgLogicComponent settings, looks up a door-feedback status in the room's status list and keeps
 * the distinct monitoring-object ids. DetermineAppearance is the core of the class: from
 * PresentationType, TaskState, IsOn, ProgressOverrideEnabled and GameService's running/stopped
 * flags it recomputes IsVisible, ShowsActive, FunctionAvailability, CanComplete and
 * CanSoftComplete. The setters of most of those inputs call it again. The input and output status
 * lists are filtered views over the shared room status list, created when first read.
 */
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcGameHost.Device;
using Calvavio.ErcGameHost.Services;
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Data;
using System.Windows.Media;

namespace Calvavio.ErcGameHost.Models
{
    public class TaskModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The single action a tile offers in its current state, chosen by DetermineAppearance.
        /// </summary>
        public enum FunctionAvailabilityType
        {
            None,
            Activate,
            Complete,
            CompleteAndReset,
            Reset,
            Start,
            Close,
            Open,
            On,
            Off,
            AutoClose,
            Test
        }

        /// <summary>
        /// Backs TaskState. Changing it through the property also updates StatusShowing and reruns
        /// DetermineAppearance.
        /// </summary>
        private TaskState _taskState;
        private bool _isOn;
        private TimeSpan _activationTime = TimeSpan.Zero;
        private bool _enlarged = false;
        private bool _fullyEnlarged = false;
        private bool _showsActive = false;
        private bool _statusShowing = false;
        private bool _progressOverrideEnabled = false;
        private bool _shortcutSelected = false;
        private FunctionAvailabilityType _functionAvailability;
        private bool _canComplete = false;
        private bool _canSoftComplete = false;
        private TimeSpan _currentDuration = TimeSpan.Zero;
        private TimeSpan _averageDuration = TimeSpan.Zero;
        private ImageSource? _solutionImage;
        private readonly string? _inputId;
        private readonly LockType _lockType;
        public string Id { get; set; }
        public string Title { get; set; }
        public string Group { get; set; }
        public string GroupDisplayName { get; set; } = "General";
        public TimeSpan TypicalDuration { get; private set; }
        public PresentationType PresentationType { get; private set; }
        public bool IsActorOrGameHostAction { get; }
        public string? SolutionNote { get; private set; }
        public string? SolutionImageName { get; private set; }
        public bool ManualCompletionRequired { get; private set; }
        /// <summary>
        /// The button label is "Confirm" when manual completion is required and "Complete"
        /// otherwise.
        /// </summary>
        public string CompletionLabel => ManualCompletionRequired ? "Confirm" : "Complete";
        public string? ConfirmationInstruction { get; private set; }
        public bool ShowsWhenRunning { get; private set; }
        public bool ShowsWhenStopped { get; private set; }
        /// <summary>
        /// Holds the ReferenceIds of the component's dependencies; it is an empty array when the
        /// config has none.
        /// </summary>
        public string[] Dependencies { get; set; }
        public int Row { get; set; }
        public VisualTask VisualTask { get; set; }
        /// <summary>
        /// Backs IsVisible, which DetermineAppearance sets for most presentation types.
        /// </summary>
        private bool _isVisable = true;
        private bool _isOnPlayableRoute = true;
        /// <summary>
        /// Defaults to empty, so a tile built from a presentation type alone matches no status
        /// entries.
        /// </summary>
        private readonly string[] _monitoringObjects = [];
        private ICollectionView? _inputStatusList;
        private ICollectionView? _outputStatusList;
        // Both views share the room's status list; inputs are everything except outputs. They are
        // made when first read, so a tile is built from its configuration without WPF.
        public ICollectionView InputStatusList => _inputStatusList ??= StatusView(status => status.ResourceType != ResourceType.Output);
        public ICollectionView OutputStatusList => _outputStatusList ??= StatusView(status => status.ResourceType == ResourceType.Output);
        public bool IsSwitchable => PresentationType == PresentationType.Lock || PresentationType == PresentationType.Switch;
        /// <summary>
        /// Door feedback exists only for locks that have an input id configured.
        /// </summary>
        public bool HasDoorFeedback => PresentationType == PresentationType.Lock && !string.IsNullOrWhiteSpace(_inputId);
        /// <summary>
        /// Only tasks with at least one matched monitoring object show a monitor.
        /// </summary>
        public bool HasMonitoring => !InputStatusList.IsEmpty || !OutputStatusList.IsEmpty;
        public bool HasSolution => !string.IsNullOrEmpty(SolutionNote) || !string.IsNullOrEmpty(SolutionImageName);
        public bool HasDetails => HasMonitoring || HasSolution;
        /// <summary>
        /// Shows whole total minutes and the seconds part, with negatives clamped to zero. For
        /// example, 75 s shows "01:15", 125 min shows "125:00", and -30 s shows "00:00".
        /// </summary>
        public string DurationDisplay =>
            $"{(int)Math.Max(0, CurrentDuration.TotalMinutes):00}:{Math.Max(0, CurrentDuration.Seconds):00}";
        /// <summary>
        /// Assigned only in the config constructor. It stays null when no status with the input id
        /// exists at that moment.
        /// </summary>
        public StatusModel? DoorFeedback { get; }
        /// <summary>
        /// Calls DetermineAppearance, which reads GameService.Instance, so that service must exist
        /// before any tile is built.
        /// </summary>
        public TaskModel(PresentationType presentationType)
        {
            PresentationType = presentationType;
            DetermineAppearance();
        }
        /// <summary>
        /// The chained constructor already ran DetermineAppearance with default settings; it runs
        /// again at the end once the config values are set.
        /// </summary>
        public TaskModel(CfgLogicComponent lc) :
            this(lc.PresentationType)
        {
            Id = lc.Id;
            Title = lc.Title;
            Group = lc.Group;
            TypicalDuration = lc.Duration;
            Dependencies = lc.Dependencies != null ? lc.Dependencies.Select(dp => dp.ReferenceId).ToArray() : [];
            SolutionNote = string.IsNullOrEmpty(lc.SolutionNote) ? null : lc.SolutionNote;
            SolutionImageName = lc.SolutionImage;
            ShowsWhenRunning = lc.ShowTriggerGameRunning;
            ShowsWhenStopped = lc.ShowTriggerGameStopped;
            // The ManualCompletion flag only takes effect for Action and Operation presentation
            // types.
            ManualCompletionRequired =
                (lc.PresentationType == PresentationType.Action ||
                 lc.PresentationType == PresentationType.Operation) &&
                lc.ManualCompletion;
            IsActorOrGameHostAction = lc.PresentationType == PresentationType.Action &&
                                      lc.ActionPerformedBy == ActionPerformer.Actor;
            // A blank instruction is replaced by a default text; any other instruction is trimmed.
            ConfirmationInstruction = string.IsNullOrWhiteSpace(lc.ConfirmationInstruction)
                ? "Needs manual completion"
                : lc.ConfirmationInstruction.Trim();
            _inputId = lc.InputId;
            _lockType = lc.LockType;
            // HasDoorFeedback reads _inputId, so this check must come after the assignment above.
            if (HasDoorFeedback)
            {
                DoorFeedback = RoomManager.Instance.Model.StatusList.FirstOrDefault(status => status.Id == _inputId);
            }
            // Duplicate ids are removed. LINQ Distinct throws if the config list is null.
            _monitoringObjects = lc.MonitoringObjects.Distinct().ToArray();
            // Runs again so lock type, input id and show triggers are taken into account.
            DetermineAppearance();
        }

        /// <summary>
        /// The room's status entries of this task's monitoring objects that match, sorted by id so
        /// the order stays stable as statuses are added.
        /// </summary>
        private ICollectionView StatusView(Func<StatusModel, bool> match)
        {
            // The view wraps the shared status list, and the filter keeps entries that match the
            // caller's resource-type test and whose id is one of this task's monitoring objects.
            var view = new ListCollectionView(RoomManager.Instance.Model.StatusList)
            {
                Filter = item => item is StatusModel status && match(status) && _monitoringObjects.Contains(status.Id)
            };
            // Sorting looks up the "Id" property by name, so renaming StatusModel.Id would
            // silently break the sort.
            view.SortDescriptions.Add(new SortDescription("Id", ListSortDirection.Ascending));
            return view;
        }

        public TimeSpan CurrentDuration
        {
            get => _currentDuration;
            set
            {
                if (_currentDuration != value)
                {
                    _currentDuration = value;
                    NotifyPropertyChanged(nameof(CurrentDuration));
                    // DurationDisplay is derived from this value, so it is notified together with
                    // it.
                    NotifyPropertyChanged(nameof(DurationDisplay));
                }
            }
        }
        public TimeSpan AverageDuration
        {
            get => _averageDuration;
            set
            {
                if (_averageDuration != value)
                {
                    _averageDuration = value;
                    NotifyPropertyChanged(nameof(AverageDuration));
                }
            }
        }

        public bool IsOnPlayableRoute
        {
            // An Active or Completed task always counts as on the playable route, whatever the
            // stored flag says.
            get => _isOnPlayableRoute || TaskState is TaskState.Active or TaskState.Completed;
            set
            {
                if (_isOnPlayableRoute != value)
                {
                    _isOnPlayableRoute = value;
                    NotifyPropertyChanged(nameof(IsOnPlayableRoute));
                    // Visibility of Action, Operation, Puzzle and Experience tiles depends on this
                    // flag, so appearance is recomputed.
                    DetermineAppearance();
                }
            }
        }
        public TaskState TaskState
        {
            get => _taskState; set
            {
                if (_taskState != value)
                {
                    _taskState = value;
                    NotifyPropertyChanged(nameof(TaskState));
                    // The IsOnPlayableRoute getter depends on TaskState, so it is notified as
                    // well.
                    NotifyPropertyChanged(nameof(IsOnPlayableRoute));
                    // Active shows the status panel and Inactive hides it; other states leave
                    // StatusShowing as it is.
                    if (_taskState == TaskState.Active)
                    {
                        StatusShowing = true; // immediately show status during running
                    }
                    else if (_taskState == TaskState.Inactive)
                    {
                        StatusShowing = false;
                    }
                }
                // This runs even when the state did not change, so setting the same state
                // refreshes the appearance.
                DetermineAppearance();
            }
        }
        public bool IsOn
        {
            get => _isOn; set
            {
                if (_isOn != value)
                {
                    _isOn = value;
                    NotifyPropertyChanged(nameof(IsOn));
                    DetermineAppearance();
                }
            }
        }
        public bool IsVisible
        {
            get => _isVisable; set
            {
                if (_isVisable != value)
                {
                    _isVisable = value;
                    NotifyPropertyChanged(nameof(IsVisible));
                }
            }
        }
        public ImageSource? SolutionImage
        {
            get => _solutionImage;
            set
            {
                if (!Equals(_solutionImage, value))
                {
                    _solutionImage = value;
                    NotifyPropertyChanged(nameof(SolutionImage));
                }
            }
        }
        public TimeSpan ActivationTime
        {
            get => _activationTime; set
            {
                if (_activationTime != value)
                {
                    _activationTime = value;
                    NotifyPropertyChanged(nameof(ActivationTime));
                }
            }
        }
        public bool Enlarged
        {
            get => _enlarged;
            set
            {
                if (_enlarged != value)
                {
                    _enlarged = value;
                    NotifyPropertyChanged(nameof(Enlarged));
                    DetermineAppearance();
                }
            }
        }
        public bool FullyEnlarged
        {
            get => _fullyEnlarged;
            set
            {
                if (_fullyEnlarged != value)
                {
                    _fullyEnlarged = value;
                    NotifyPropertyChanged(nameof(FullyEnlarged));
                    DetermineAppearance();
                }
            }
        }
        public void DetermineAppearance()
        {
            // Starts from a neutral state; each branch below sets only what applies to its
            // presentation type.
            ShowsActive = false;
            FunctionAvailabilityType functionAvailability = FunctionAvailabilityType.None;
            // Lock, Trigger and Switch tiles use the show trigger for the current game state;
            // presentation types not listed in either check keep their current IsVisible.
            if (PresentationType is PresentationType.Lock or PresentationType.Trigger or PresentationType.Switch)
            {
                IsVisible = GameService.Instance.GameIsRunning ? ShowsWhenRunning : ShowsWhenStopped;
            }
            if (PresentationType is PresentationType.Action or PresentationType.Operation or PresentationType.Puzzle or PresentationType.Experience)
            {
                IsVisible = IsOnPlayableRoute;
            }
            if (PresentationType == PresentationType.Trigger)
            {
                ShowsActive = true;
                functionAvailability = FunctionAvailabilityType.Start;
            }
            else if (PresentationType == PresentationType.Lock)
            {
                ShowsActive = true;
                if (IsOn)
                {
                    functionAvailability = FunctionAvailabilityType.Open;
                }
                else if (_lockType == LockType.AutoLock && !string.IsNullOrWhiteSpace(_inputId))
                {
                    functionAvailability = FunctionAvailabilityType.AutoClose;
                }
                else
                {
                    functionAvailability = FunctionAvailabilityType.Close;
                }
            }
            else if (PresentationType == PresentationType.Switch)
            {
                ShowsActive = true;
                if (IsOn)
                {
                    functionAvailability = FunctionAvailabilityType.Off;
                }
                else
                {
                    functionAvailability = FunctionAvailabilityType.On;
                }
            }
            else
            {
                // While the game is stopped with override on, Operation, Action and Puzzle tiles
                // can be tested or reset; Experience is excluded. For example, an Unready puzzle
                // gets Test and a Completed one gets Reset.
                if (GameService.Instance.GameIsStopped && _progressOverrideEnabled && PresentationType is PresentationType.Operation or PresentationType.Action or PresentationType.Puzzle)
                {
                    ShowsActive = TaskState == TaskState.Active;
                    functionAvailability = TaskState switch
                    {
                        TaskState.Inactive or TaskState.Unready => FunctionAvailabilityType.Test,
                        TaskState.Active => FunctionAvailabilityType.CompleteAndReset,
                        TaskState.Completed => FunctionAvailabilityType.Reset,
                        _ => FunctionAvailabilityType.None
                    };
                }
                else if (GameService.Instance.GameIsRunning)
                {
                    ShowsActive = TaskState == TaskState.Active;
                    if (_progressOverrideEnabled)
                    {
                        if (TaskState == TaskState.Inactive)
                        {
                            functionAvailability = FunctionAvailabilityType.Activate;
                        }
                        else if (TaskState == TaskState.Active)
                        {
                            functionAvailability = FunctionAvailabilityType.CompleteAndReset;
                        }
                        else if (TaskState == TaskState.Completed)
                        {
                            functionAvailability = FunctionAvailabilityType.Reset;
                        }
                    }
                    else if (TaskState == TaskState.Active && ManualCompletionRequired)
                    {
                        functionAvailability = FunctionAvailabilityType.Complete;
                    }
                }
            }
            // FunctionAvailability is set first because CanResetTest reads it. CanResetTest has no
            // setter, so its change event is raised by hand here.
            FunctionAvailability = functionAvailability;
            NotifyPropertyChanged(nameof(CanResetTest));
            // Action and Operation can always be completed by hand, but Puzzle only while the game
            // is stopped. For example, an active running puzzle with override gets
            // CompleteAndReset, but CanComplete stays false.
            bool isManualResettable = PresentationType is PresentationType.Action or PresentationType.Operation ||
                (GameService.Instance.GameIsStopped && PresentationType == PresentationType.Puzzle);
            CanComplete = isManualResettable &&
                (functionAvailability == FunctionAvailabilityType.Complete ||
                 functionAvailability == FunctionAvailabilityType.CompleteAndReset);
            // Soft completion is a subset of CanComplete: it also needs override on, an Active
            // task and CompleteAndReset.
            CanSoftComplete = isManualResettable &&
                _progressOverrideEnabled &&
                TaskState == TaskState.Active &&
                functionAvailability == FunctionAvailabilityType.CompleteAndReset;
        }

        /// <summary>
        /// This is also notified from DetermineAppearance, so it updates only when that method
        /// runs.
        /// </summary>
        public bool CanResetTest =>
            GameService.Instance.GameIsStopped &&
            (FunctionAvailability == FunctionAvailabilityType.CompleteAndReset ||
             FunctionAvailability == FunctionAvailabilityType.Reset);

        public bool CanComplete
        {
            get => _canComplete;
            private set
            {
                if (_canComplete != value)
                {
                    _canComplete = value;
                    NotifyPropertyChanged(nameof(CanComplete));
                }
            }
        }
        public bool CanSoftComplete
        {
            get => _canSoftComplete;
            private set
            {
                if (_canSoftComplete != value)
                {
                    _canSoftComplete = value;
                    NotifyPropertyChanged(nameof(CanSoftComplete));
                }
            }
        }
        public bool ShowsActive
        {
            get => _showsActive;
            private set
            {
                if (_showsActive != value)
                {
                    _showsActive = value;
                    NotifyPropertyChanged(nameof(ShowsActive));
                }
            }
        }
        public bool StatusShowing
        {
            get => _statusShowing;
            set
            {
                if (_statusShowing != value)
                {
                    _statusShowing = value;
                    NotifyPropertyChanged(nameof(StatusShowing));
                }
            }
        }
        public bool ProgressOverrideEnabled
        {
            get => _progressOverrideEnabled;
            set
            {
                if (_progressOverrideEnabled != value)
                {
                    _progressOverrideEnabled = value;
                    NotifyPropertyChanged(nameof(ProgressOverrideEnabled));
                    // Override changes which actions are offered, so appearance is recomputed.
                    DetermineAppearance();
                }
            }
        }
        public bool ShortcutSelected
        {
            get => _shortcutSelected;
            set
            {
                if (_shortcutSelected != value)
                {
                    _shortcutSelected = value;
                    NotifyPropertyChanged(nameof(ShortcutSelected));
                }
            }
        }
        public FunctionAvailabilityType FunctionAvailability
        {
            get => _functionAvailability;
            set
            {
                if (_functionAvailability != value)
                {
                    _functionAvailability = value;
                    NotifyPropertyChanged(nameof(FunctionAvailability));
                }
            }
        }
        // Event triggered when a property value changes
        public event PropertyChangedEventHandler? PropertyChanged;

        // Helper method to raise PropertyChanged event
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
