/*
 * Represents one logic component in the designer as a bindable model: a lock, switch, puzzle,
 * action, operation, experience or system component, chosen by a presentation type that is fixed
 * at construction. That type decides the resource type, the solved-state text, the Is* flags, and
 * which events apply. Most setters raise a change notification only when the value really changes.
 * Several setters cascade into other properties: the input id drives the door condition, the lock
 * and switch type re-raise their derived properties and reselect the current event, and the
 * selected image name loads a bitmap. A set of object-id methods finds, renames and removes
 * references to an object across events, conditions, ids and the monitor list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.CoreConnection;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcDesigner.Services;
using Calvavio.ErcDesigner.ViewModels;

namespace Calvavio.ErcDesigner.DataModels
{
    /// <summary>
    /// Change notifications go through the base class's NotifyPropertyChanged, so bindings see
    /// every property raised here, including computed ones that setters re-raise by name.
    /// </summary>
    public class LogicComponentModel : ObjectModel, INotifyPropertyChanged
    {
        /// <summary>
        /// Default lock pulse length in milliseconds; the constructor does not apply it, so
        /// LockPulseDurationMs starts at 0 until a caller sets it.
        /// </summary>
        internal const int DefaultMechanicalLockPulseDurationMs = 250;
        /// <summary>
        /// Never changes after construction, so every flag derived only from it stays constant for
        /// the life of the object.
        /// </summary>
        readonly PresentationType _presentationType;
        /// <summary>
        /// The collections and task model are created once and never replaced, so bindings to them
        /// stay attached.
        /// </summary>
        readonly TaskModel _taskModel = new();
        readonly ObservableCollection<EventModel> _events = new();
        readonly ObservableCollection<ConditionModel> _solvedConditions = new();
        readonly ObservableCollection<string> _objectsToMonitor = new();
        readonly ScriptModel _scriptModel;
        /// <summary>
        /// Computed once in the constructor from the presentation type.
        /// </summary>
        readonly string _solvedStateText;
        /// <summary>
        /// The event selected for editing; RefreshEventAvailability resets it when it stops being
        /// applicable.
        /// </summary>
        EventModel _currentEvent;
        string _name;
        StartConditionType _startCondition;
        DoorPositionConditionType _doorPositionCondition;
        /// <summary>
        /// A new component starts with the switch left unchanged at start and turned on at reset.
        /// </summary>
        SwitchDefaultType _startDefault = SwitchDefaultType.IsUnchanged;
        SwitchDefaultType _resetDefault = SwitchDefaultType.IsOn;
        int _estimatedDurationSeconds;
        int _absoluteDurationSeconds;
        double _solvedDelaySeconds;
        ConditionMatch _solvedConditionMatch;
        bool _isCalculatedDuration;
        bool _manualCompletion;
        ActionPerformer _actionPerformedBy;
        string _confirmationInstruction;
        bool _useCustomScript;
        string _outputId;
        string _inputId;
        /// <summary>
        /// Lock and switch type feed IsVirtual, which in turn controls which events exist and
        /// apply.
        /// </summary>
        LockType _lockType;
        SwitchType _switchType;
        int _lockPulseDurationMs;
        bool _triggersOnGameFail;
        bool _triggersOnGameTime;
        bool _showTriggerGameRunning;
        bool _showTriggerGameStopped;
        TimeSpan _triggerTime;
        /// <summary>
        /// Holds the file name of the chosen image; _solutionImage holds the bitmap loaded from
        /// that file.
        /// </summary>
        string _selectedSolutionImage;
        ImageSource _solutionImage;
        string _solutionNote;

        /// <summary>
        /// Events must not be null, because the loop enumerates it directly; an empty array leaves
        /// the component with no events.
        /// </summary>
        public LogicComponentModel(string id, PresentationType type, EventModel[] events, StartConditionType startCondition)
        {
            Id = id;
            _presentationType = type;
            // The script model is given the same presentation type as this component.
            _scriptModel = new(_presentationType);

            foreach (EventModel e in events)
               _events.Add(e);
            // Runs after all supplied events are added, so clashing or missing ids among them are
            // resolved against each other.
            NormalizeOnConditionIds();

            // Lock components report "Locked"; every other type reports "Solved".
            _solvedStateText = _presentationType == PresentationType.Lock ? "Locked" : "Solved";
            _startCondition = startCondition;

            // Only locks and switches start with both trigger-visibility flags on; other types
            // leave them false.
            if (IsLockOrSwitch)
            {
                _showTriggerGameRunning = true;
                _showTriggerGameStopped = true;
            }

            if (PresentationType == PresentationType.Experience)
            {
                // Subscribes to the command sequence of the first event in the list, whatever its
                // type. The weak handler means that sequence does not keep this model alive.
                var commandSequence = Events?.FirstOrDefault()?.CommandSequenceModel;

                if (commandSequence != null)
                {
                    WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>.AddHandler(commandSequence, nameof(INotifyPropertyChanged.PropertyChanged), CommandSequence_PropertyChanged);
                    SetAbsoluteDuration();
                }
            }
        }

        /// <summary>
        /// A sort key that internal code can set; nothing in this class reads it.
        /// </summary>
        internal long PendingListSortOrder { get; set; }

        /// <summary>
        /// Lock, Switch and Operation get their own resource types; any other presentation type
        /// maps to the generic LogicComponent.
        /// </summary>
        public override ResourceType ResourceType
        {
            get
            {
                return _presentationType switch
                {
                    PresentationType.Lock => ResourceType.LogicComponentLock,
                    PresentationType.Switch => ResourceType.LogicComponentSwitch,
                    PresentationType.Operation => ResourceType.LogicComponentOperation,
                    _ => ResourceType.LogicComponent
                };
            }
        }

        public bool IsActionOrPuzzle => _presentationType == PresentationType.Action || _presentationType == PresentationType.Puzzle;
        public bool IsLockOrSwitch => _presentationType == PresentationType.Lock || _presentationType == PresentationType.Switch;
        /// <summary>
        /// True for the four types that take part in readiness: Action, Puzzle, Lock and Switch.
        /// </summary>
        public bool NeedsToBeReady => _presentationType == PresentationType.Action || _presentationType == PresentationType.Puzzle ||
                                      _presentationType == PresentationType.Lock || _presentationType == PresentationType.Switch;

        public bool IsExperience => _presentationType == PresentationType.Experience;
        public bool IsAction => _presentationType == PresentationType.Action;
        public bool CanHaveScript => _presentationType == PresentationType.Puzzle || _presentationType == PresentationType.Operation;
        public bool IsLock => _presentationType == PresentationType.Lock;
        public bool IsSwitch => _presentationType == PresentationType.Switch;
        public bool IsOperation => _presentationType == PresentationType.Operation;
        public bool IsSystem => _presentationType == PresentationType.System;
        public bool IsInteractiveTask => _presentationType == PresentationType.Action || _presentationType == PresentationType.Puzzle;
        /// <summary>
        /// Lock, Switch and Operation are not game tasks; Experience and System are.
        /// </summary>
        public bool IsGameTask => _presentationType == PresentationType.Action || _presentationType == PresentationType.Puzzle ||
                                  _presentationType == PresentationType.Experience || _presentationType == PresentationType.System;

        /// <summary>
        /// Depends on both the presentation type and the lock or switch type, which is why the
        /// LockType and SwitchType setters raise it.
        /// </summary>
        public bool IsVirtual => (_presentationType == PresentationType.Lock && _lockType == LockType.Virtual) ||
                                (_presentationType == PresentationType.Switch && _switchType == SwitchType.Virtual);

        /// <summary>
        /// A lock or switch has events only while it is virtual; every other listed type always has
        /// them.
        /// </summary>
        public bool HasEvents => _presentationType == PresentationType.Action || _presentationType == PresentationType.Puzzle ||
                                 _presentationType == PresentationType.System || _presentationType == PresentationType.Experience ||
                                 _presentationType == PresentationType.Operation || IsVirtual;

        public PresentationType PresentationType => _presentationType;
        public string SolvedStateText => _solvedStateText;
        public ScriptModel ScriptModel => _scriptModel;
        public ObservableCollection<EventModel> Events => _events;

        /// <summary>
        /// Re-evaluated on every read, so it always reflects the current lock or switch type.
        /// </summary>
        public IEnumerable<EventModel> ApplicableEvents => _events.Where(eventModel => IsEventApplicable(eventModel.EventType));

        public ObservableCollection<ConditionModel> SolvedConditions => _solvedConditions;
        public ObservableCollection<string> ObjectsToMonitor => _objectsToMonitor;

        public TaskModel TaskModel => _taskModel;
        /// <summary>
        /// Read from the shared connection service instance, not stored per component.
        /// </summary>
        public static ConnectionModel ConnectionModel => ConnectionService.Instance.ConnectionModel;

        /// <summary>
        /// The new event is not added to Events. With OnCondition ids "1" and "3" it gets "4"; with
        /// no OnCondition events it gets "1".
        /// </summary>
        public EventModel CreateOnConditionEvent()
            => new(EventType.OnCondition, GetNextOnConditionId().ToString(CultureInfo.InvariantCulture));

        /// <summary>
        /// Makes every OnCondition id a distinct positive integer written in canonical form. The
        /// first pass keeps the first use of each valid id. The second pass numbers the rest upward
        /// from the highest kept id. For example, ids "2", "2", "x", "5" become 2, 6, 7, 5.
        /// </summary>
        void NormalizeOnConditionIds()
        {
            HashSet<int> usedIds = [];
            List<EventModel> eventsNeedingIds = [];
            int highestId = 0;

            foreach (EventModel eventModel in _events.Where(item => item.EventType == EventType.OnCondition))
            {
                // NumberStyles.None accepts digits only, so a sign, spaces or zero send the event
                // to renumbering. Leading zeros parse, so "007" is rewritten as "7". A repeated id
                // fails the Add and is renumbered.
                if (int.TryParse(eventModel.ConditionId, NumberStyles.None, CultureInfo.InvariantCulture, out int id) &&
                    id is > 0 && usedIds.Add(id))
                {
                    highestId = Math.Max(highestId, id);
                    eventModel.SetConditionId(id.ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    eventsNeedingIds.Add(eventModel);
                }
            }

            foreach (EventModel eventModel in eventsNeedingIds)
            {
                // Moves past any value already in the used set before assigning it.
                do
                {
                    highestId++;
                } while (!usedIds.Add(highestId));

                eventModel.SetConditionId(highestId.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Ids that do not parse count as 0. DefaultIfEmpty stops Max from throwing when there are
        /// no OnCondition events, so the result is then 1.
        /// </summary>
        int GetNextOnConditionId()
        {
            return _events
                .Where(item => item.EventType == EventType.OnCondition)
                .Select(item => int.TryParse(item.ConditionId, NumberStyles.None, CultureInfo.InvariantCulture, out int id)
                    ? id : 0)
                .DefaultIfEmpty()
                .Max() + 1;
        }

        /// <summary>
        /// Only a change of CommandOverview recomputes the duration; other property changes on the
        /// sequence are ignored.
        /// </summary>
        void CommandSequence_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(CommandSequenceModel.CommandOverview))
               SetAbsoluteDuration();
        }

        /// <summary>
        /// Like the simple properties below, it raises a notification only on a real change, so
        /// assigning the same value again stays silent.
        /// </summary>
        public override string Name
        {
            get => _name;
            set
            {
                if (value != _name)
                {
                    _name = value;
                    NotifyPropertyChanged(nameof(Name));
                }
            }
        }

        public StartConditionType StartCondition
        {
            get => _startCondition;
            set
            {
                if (value != _startCondition)
                {
                    _startCondition = value;
                    NotifyPropertyChanged(nameof(StartCondition));
                }
            }
        }

        /// <summary>
        /// While InputId is blank, any value is forced to None, so a door condition cannot exist
        /// without an input. Setting it before the input id therefore has no lasting effect.
        /// </summary>
        public DoorPositionConditionType DoorPositionCondition
        {
            get => _doorPositionCondition;
            set
            {
                if (string.IsNullOrWhiteSpace(InputId))
                    value = DoorPositionConditionType.None;
                if (value == _doorPositionCondition)
                    return;

                _doorPositionCondition = value;
                NotifyPropertyChanged(nameof(DoorPositionCondition));
            }
        }

        /// <summary>
        /// Depends on LockType and InputId, so both of those setters raise it.
        /// </summary>
        public bool HasDoorPositionCondition => IsLock && LockType != LockType.Mechanical && !string.IsNullOrWhiteSpace(InputId);
        /// <summary>
        /// These labels and the help text follow LockType, whose setter re-raises each of them.
        /// </summary>
        public string DoorInputLabel => LockType == LockType.Mechanical ? "Door Locked Input ID" : "Door Closed Input ID";
        public string LockReadyOnLabel => LockType == LockType.Mechanical ? "Locked" : "Energized";
        public string LockReadyOffLabel => LockType == LockType.Mechanical ? "Unlocked" : "De-energized";
        public string LockReadyLabel => LockType == LockType.Mechanical ? "Lock state" : "Lock output";

        public string DoorInputHelp => LockType == LockType.Mechanical
            ? "Active input confirms that the door is locked."
            : "Active input confirms that the door is closed; it does not confirm that it is locked.";

        public SwitchDefaultType StartDefault
        {
            get => _startDefault;
            set
            {
                if (value != _startDefault)
                {
                    _startDefault = value;
                    NotifyPropertyChanged(nameof(StartDefault));
                }
            }
        }

        public SwitchDefaultType ResetDefault
        {
            get => _resetDefault;
            set
            {
                if (value != _resetDefault)
                {
                    _resetDefault = value;
                    NotifyPropertyChanged(nameof(ResetDefault));
                }
            }
        }

        public int EstimatedDurationSeconds
        {
            get => _estimatedDurationSeconds;
            set
            {
                if (value != _estimatedDurationSeconds)
                {
                    _estimatedDurationSeconds = value;
                    NotifyPropertyChanged(nameof(EstimatedDurationSeconds));
                }
            }
        }

        public ConditionMatch SolvedConditionMatch
        {
            get => _solvedConditionMatch;
            set
            {
                if (value != _solvedConditionMatch)
                {
                    _solvedConditionMatch = value;
                    NotifyPropertyChanged(nameof(SolvedConditionMatch));
                }
            }
        }

        public double SolvedDelaySeconds
        {
            get => _solvedDelaySeconds;
            set
            {
                if (value != _solvedDelaySeconds)
                {
                    _solvedDelaySeconds = value;
                    NotifyPropertyChanged(nameof(SolvedDelaySeconds));
                }
            }
        }

        public int AbsoluteDurationSeconds
        {
            get => _absoluteDurationSeconds;
            set
            {
                if (value != _absoluteDurationSeconds)
                {
                    _absoluteDurationSeconds = value;
                    NotifyPropertyChanged(nameof(AbsoluteDurationSeconds));
                }
            }
        }

        public EventModel CurrentEvent
        {
            get => _currentEvent;
            set
            {
                if (value != _currentEvent)
                {
                    _currentEvent = value;
                    NotifyPropertyChanged(nameof(CurrentEvent));
                }
            }
        }

        /// <summary>
        /// Switching to a calculated duration recomputes AbsoluteDurationSeconds at once from the
        /// experience's start sequence.
        /// </summary>
        public bool IsCalculatedDuration
        {
            get => _isCalculatedDuration;
            set
            {
                if (value != _isCalculatedDuration)
                {
                    _isCalculatedDuration = value;
                    NotifyPropertyChanged(nameof(IsCalculatedDuration));
                    SetAbsoluteDuration();
                }
            }
        }

        public ActionPerformer ActionPerformedBy
        {
            get => _actionPerformedBy;
            set
            {
                // On any type other than Action, the assignment is dropped without a notification.
                if (!IsAction || _actionPerformedBy == value)
                    return;

                _actionPerformedBy = value;
                NotifyPropertyChanged(nameof(ActionPerformedBy));
            }
        }

        public bool ManualCompletion
        {
            get => _manualCompletion;
            set
            {
                if (value != _manualCompletion)
                {
                    _manualCompletion = value;
                    NotifyPropertyChanged(nameof(ManualCompletion));
                }
            }
        }

        public string ConfirmationInstruction
        {
            get => _confirmationInstruction;
            set
            {
                if (_confirmationInstruction == value)
                    return;

                _confirmationInstruction = value;
                NotifyPropertyChanged(nameof(ConfirmationInstruction));
            }
        }

        /// <summary>
        /// Turning the flag on initializes the script only for types that can have one. Turning it
        /// off leaves the script model as it is.
        /// </summary>
        public bool UseCustomScript
        {
            get => _useCustomScript;
            set
            {
                if (value != _useCustomScript)
                {
                    _useCustomScript = value;

                    if (value && CanHaveScript)
                    {
                        _scriptModel.InitScript();
                    }

                    NotifyPropertyChanged(nameof(UseCustomScript));
                }
            }
        }

        public string OutputId
        {
            get => _outputId;
            set
            {
                if (value != _outputId)
                {
                    _outputId = value;
                    NotifyPropertyChanged(nameof(OutputId));
                }
            }
        }

        /// <summary>
        /// The field is assigned before DoorPositionCondition is touched, so that setter's
        /// blank-input check sees the new value.
        /// </summary>
        public string InputId
        {
            get => _inputId;
            set
            {
                if (value != _inputId)
                {
                    bool wasEmpty = string.IsNullOrWhiteSpace(_inputId);
                    _inputId = value;
                    NotifyPropertyChanged(nameof(InputId));

                    // Clearing the input clears the door condition. Giving an electromagnetic lock
                    // its first input defaults the condition to Closed. Changing one non-empty id
                    // to another keeps the current condition.
                    if (string.IsNullOrWhiteSpace(value))
                        DoorPositionCondition = DoorPositionConditionType.None;
                    else if (wasEmpty && IsLock && LockType == LockType.ElectroMagnetic)
                        DoorPositionCondition = DoorPositionConditionType.Closed;

                    NotifyPropertyChanged(nameof(HasDoorPositionCondition));
                }
            }
        }

        /// <summary>
        /// A lock type change alters labels, virtual status and event applicability, so every
        /// dependent property is re-raised. The current event is then rechecked.
        /// </summary>
        public LockType LockType
        {
            get => _lockType;
            set
            {
                if (value != _lockType)
                {
                    _lockType = value;
                    NotifyPropertyChanged(nameof(LockType));
                    NotifyPropertyChanged(nameof(HasDoorPositionCondition));
                    NotifyPropertyChanged(nameof(DoorInputLabel));
                    NotifyPropertyChanged(nameof(DoorInputHelp));
                    NotifyPropertyChanged(nameof(LockReadyOnLabel));
                    NotifyPropertyChanged(nameof(LockReadyOffLabel));
                    NotifyPropertyChanged(nameof(LockReadyLabel));
                    NotifyPropertyChanged(nameof(IsVirtual));
                    NotifyPropertyChanged(nameof(HasEvents));
                    NotifyPropertyChanged(nameof(ApplicableEvents));
                    RefreshEventAvailability();
                }
            }
        }

        /// <summary>
        /// A switch type change can toggle IsVirtual, so the event-related properties are re-raised
        /// and the current event is rechecked.
        /// </summary>
        public SwitchType SwitchType
        {
            get => _switchType;
            set
            {
                if (value != _switchType)
                {
                    _switchType = value;
                    NotifyPropertyChanged(nameof(SwitchType));
                    NotifyPropertyChanged(nameof(IsVirtual));
                    NotifyPropertyChanged(nameof(HasEvents));
                    NotifyPropertyChanged(nameof(ApplicableEvents));
                    RefreshEventAvailability();
                }
            }
        }

        /// <summary>
        /// Keeps the current event if it still applies; otherwise it takes the first applicable
        /// one. For example, a lock changed from Virtual to Mechanical has no applicable events, so
        /// CurrentEvent becomes null.
        /// </summary>
        void RefreshEventAvailability()
        {
            if (CurrentEvent == null || !ApplicableEvents.Contains(CurrentEvent))
                CurrentEvent = ApplicableEvents.FirstOrDefault();
        }

        /// <summary>
        /// Every event applies to non-lock, non-switch types. A lock or switch accepts only
        /// LockOpened and LockClosed, and only while it is virtual.
        /// </summary>
        public bool IsEventApplicable(EventType eventType)
        {
            if (!IsLockOrSwitch)
                return true;

            return IsVirtual && eventType is EventType.LockOpened or EventType.LockClosed;
        }

        public int LockPulseDurationMs
        {
            get => _lockPulseDurationMs;
            set
            {
                if (value != _lockPulseDurationMs)
                {
                    _lockPulseDurationMs = value;
                    NotifyPropertyChanged(nameof(LockPulseDurationMs));
                }
            }
        }

        public bool TriggersOnGameFail
        {
            get => _triggersOnGameFail;
            set
            {
                if (value != _triggersOnGameFail)
                {
                    _triggersOnGameFail = value;
                    NotifyPropertyChanged(nameof(TriggersOnGameFail));
                }
            }
        }

        public bool TriggersOnGameTime
        {
            get => _triggersOnGameTime;
            set
            {
                if (value != _triggersOnGameTime)
                {
                    _triggersOnGameTime = value;
                    NotifyPropertyChanged(nameof(TriggersOnGameTime));
                }
            }
        }

        public bool ShowTriggerGameRunning
        {
            get => _showTriggerGameRunning;
            set
            {
                if (value != _showTriggerGameRunning)
                {
                    _showTriggerGameRunning = value;
                    NotifyPropertyChanged(nameof(ShowTriggerGameRunning));
                }
            }
        }

        public bool ShowTriggerGameStopped
        {
            get => _showTriggerGameStopped;
            set
            {
                if (value != _showTriggerGameStopped)
                {
                    _showTriggerGameStopped = value;
                    NotifyPropertyChanged(nameof(ShowTriggerGameStopped));
                }
            }
        }

        public TimeSpan TriggerTime
        {
            get => _triggerTime;
            set
            {
                if (value != _triggerTime)
                {
                    _triggerTime = value;
                    NotifyPropertyChanged(nameof(TriggerTime));
                }
            }
        }

        /// <summary>
        /// Set only through SelectedSolutionImage, so the bitmap always follows the chosen file
        /// name.
        /// </summary>
        public ImageSource SolutionImage
        {
            get => _solutionImage;
            private set
            {
                if (value != _solutionImage)
                {
                    _solutionImage = value;
                    NotifyPropertyChanged(nameof(SolutionImage));
                }
            }
        }

        /// <summary>
        /// The name is combined with the media manager's image directory. A null or empty name
        /// clears the image.
        /// </summary>
        public string SelectedSolutionImage
        {
            get => _selectedSolutionImage;
            set
            {
                if (value != _selectedSolutionImage)
                {
                    _selectedSolutionImage = value;
                    NotifyPropertyChanged(nameof(SelectedSolutionImage));

                    if (!string.IsNullOrEmpty(_selectedSolutionImage))
                    {
                        BitmapImage bitmapImage = new();
                        string mediaFolderImagePath = Path.Combine(MediaManager.Instance.ImageDirectory.DirectoryPath, _selectedSolutionImage);

                        // OnLoad caching makes EndInit read the whole image, so the stream can be
                        // closed when the using block ends. If the file cannot be opened, the
                        // constructor throws after the new name is already stored and raised, and
                        // the previous bitmap stays.
                        using (FileStream stream = new(mediaFolderImagePath, FileMode.Open, FileAccess.Read))
                        {
                            bitmapImage.BeginInit();
                            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                            bitmapImage.StreamSource = stream;
                            bitmapImage.EndInit();
                        }

                        SolutionImage = bitmapImage;
                    }
                    else
                        SolutionImage = null;
                }
            }
        }

        public string SolutionNote
        {
            get => _solutionNote;
            set
            {
                if (value != _solutionNote)
                {
                    _solutionNote = value;
                    NotifyPropertyChanged(nameof(SolutionNote));
                }
            }
        }

        /// <summary>
        /// Applies only to an experience with calculated duration. It uses the first OnStart event
        /// and leaves the value unchanged if there is none. Math.Round with zero digits rounds
        /// halves to even, so 90.5 s gives 90 and 91.5 s gives 92.
        /// </summary>
        public void SetAbsoluteDuration()
        {
            if (PresentationType == PresentationType.Experience && IsCalculatedDuration)
            {
                EventModel experienceEvent = Events.FirstOrDefault(e => e.EventType == EventType.OnStart);
                if (experienceEvent != null)
                    AbsoluteDurationSeconds = (int) Math.Round(experienceEvent.CommandSequenceModel.Duration.TotalSeconds, 0);
            }
        }

        /// <summary>
        /// Does not stop at the first hit: every matching place adds one line to referenceInfoList,
        /// and the result is true if any matched. Null is passed to the nested sequence search, so
        /// that search adds no entries of its own.
        /// </summary>
        public bool ContainsObject(string objectId, List<string> referenceInfoList)
        {
            bool atLeastOne = false;

            foreach (EventModel ev in _events)
            {
                if (ev.CommandSequenceModel != null && ev.CommandSequenceModel.ContainsObject(objectId, null))
                {
                    referenceInfoList.Add($"{ev.EventType} Event in effect sequence, Logic Component: {Name}");
                    atLeastOne = true;
                }

                // Event conditions are searched only on OnCondition events.
                if (ev.EventType == EventType.OnCondition)
                {
                    if (ev.Conditions.Any(c => c.ObjectId == objectId))
                    {
                        referenceInfoList.Add($"OnCondition Event in condition, Logic Component: {Name}");
                        atLeastOne = true;
                    }
                }
            }

            // The monitor list and the input and output ids are not searched here.
            if (_solvedConditions.Any(c => c.ObjectId == objectId))
            {
                referenceInfoList.Add($"Solved Conditions, Logic Component: {Name}");
                atLeastOne = true;
            }

            return atLeastOne;
        }

        /// <summary>
        /// Conditions are renamed in events of every type.
        /// </summary>
        public void RenameObject(string oldObjectId, string newObjectId)
        {
            foreach (EventModel ev in _events)
            {
                ev.CommandSequenceModel?.RenameObject(oldObjectId, newObjectId);

                foreach (ConditionModel c in ev.Conditions)
                {
                    if (c.ObjectId == oldObjectId)
                        c.ObjectId = newObjectId;
                }
            }

            foreach (ConditionModel condition in _solvedConditions)
            {
                if (condition.ObjectId == oldObjectId)
                    condition.ObjectId = newObjectId;
            }

            // Assigning through the setters raises notifications. For InputId it also applies the
            // door-condition rules.
            if (OutputId == oldObjectId)
                OutputId = newObjectId;

            if(InputId == oldObjectId)
                InputId = newObjectId;

            // Rename is done as remove then add, so the renamed id moves to the end of the monitor
            // list.
            if (ObjectsToMonitor.Contains(oldObjectId))
            {
                ObjectsToMonitor.Remove(oldObjectId);
                ObjectsToMonitor.Add(newObjectId);
            }
        }

        public void DeleteObject(string objectId)
        {
            // The matches are copied to an array first, because removing items while enumerating a
            // query over the same collection would throw.
            ConditionModel[] solvedConditions = _solvedConditions.Where(c => c.ObjectId == objectId).ToArray();

            foreach (EventModel ev in _events)
               ev.CommandSequenceModel?.DeleteObject(objectId);

            foreach (ConditionModel condition in solvedConditions)
                _solvedConditions.Remove(condition);

            // Does nothing if the id is absent, and removes only its first occurrence.
            ObjectsToMonitor.Remove(objectId);
        }

        /// <summary>
        /// Forwards the game-state change to the task model.
        /// </summary>
        internal void HandleGameStateUpdated()
            => TaskModel.HandleGameStateUpdated();

        /// <summary>
        /// Asks the user, with a modal box, before each change to the monitor list. The two prompts
        /// are independent and act only on OK. For example, replacing "A" with "B" while "A" is
        /// monitored and "B" is not can ask twice. Nothing happens when the ids are equal, and an
        /// empty id on either side skips its prompt.
        /// </summary>
        public void UpdateObjectsToMonitor(string orgObjectId, string newObjectId)
        {
            if (newObjectId != orgObjectId)
            {
                if (!string.IsNullOrEmpty(orgObjectId) && ObjectsToMonitor.Contains(orgObjectId) &&
                    RadMessageBox.Show($"The object '{orgObjectId}' is not longer used in this condition but still in the list of objects to monitor, you like to remove it?",
                        MessageBoxButton.OKCancel, false) == MessageBoxResult.OK)
                {
                    ObjectsToMonitor.Remove(orgObjectId);
                }

                if (!string.IsNullOrEmpty(newObjectId) && !ObjectsToMonitor.Contains(newObjectId) &&
                    RadMessageBox.Show($"The object '{newObjectId}' is not in the list of objects to monitor, you like to add it?",
                        MessageBoxButton.OKCancel, false) == MessageBoxResult.OK)
                {
                    ObjectsToMonitor.Add(newObjectId);
                }
            }
        }
    }
}
