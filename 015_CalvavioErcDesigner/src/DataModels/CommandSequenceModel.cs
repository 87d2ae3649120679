/*
 * Holds one effect sequence: a flat list of commands, each aimed at an object by id, plus a
 * user-chosen order of object tracks. The constructor sorts the commands by that order.
 * SetTimeBarList then spreads them into one timebar per object it can find, and keeps commands
 * whose target is missing in a separate unresolved list. Timebar list events lead back to
 * UpdateCommandList, which rebuilds the flat list, re-hooks command handlers, recomputes Duration
 * and schedules a sequence update on ConnectionService. Command edits can be batched with
 * DeferCommandUpdates, and start and stop send the sequence under its runtime id.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Data;
using Calvavio.ErcBasics;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.CoreConnection;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcDesigner.UserControls;
using Calvavio.ErcDesigner.ViewModels;

namespace Calvavio.ErcDesigner.DataModels
{
    public class CommandSequenceModel : INotifyPropertyChanged
    {
        private string _id;
        private TimeBarList _timeBarList;
        private ObjectTimeBarModel _selectedTimeBar;
        private CommandModel _selectedItem;
        /// <summary>
        /// These static views are shared by every instance and built once in the static
        /// constructor; the picker and the track editors read from them.
        /// </summary>
        private static readonly ICollectionView _outputs;
        private static readonly ICollectionView _lights;
        private static readonly ICollectionView _controlObjects;
        private static readonly ICollectionView _externalObjects;
        private static readonly ICollectionView _variables;
        private static readonly ICollectionView _locks;
        private static readonly ICollectionView _switches;
        private static readonly ICollectionView _operations;

        /// <summary>
        /// Commands whose ObjectId matched no known object when the timebar list was attached. They
        /// sit in no track, yet UpdateCommandList appends them to the flat list so they stay part
        /// of the sequence.
        /// </summary>
        private readonly List<CommandModel> _unresolvedCommands = [];
        private List<CommandModel> _commands;
        /// <summary>
        /// Nesting depth of open DeferCommandUpdates scopes. While it is above zero, command edits
        /// only set _commandUpdatePending, and the last scope to close runs one refresh.
        /// </summary>
        private int _deferCommandUpdates;
        private bool _commandUpdatePending;
        private string _commandOverview;
        private TimeSpan _duration;
        private bool _isDragging;
        private ObjectPickerViewModel _objectPicker;

        /// <summary>
        /// Object ids in track order. The constructor drops empty and duplicate ids, and
        /// TimeBarList_TrackOrderChanged keeps the list in step with the visible tracks.
        /// </summary>
        public ObservableCollection<string> TimelineObjectOrder { get; } = [];

        /// <summary>
        /// Meant for a using block: each call adds one level, and disposing the returned scope
        /// removes it. With two nested scopes, only the outer dispose triggers the pending refresh.
        /// </summary>
        internal IDisposable DeferCommandUpdates()
        {
            _deferCommandUpdates++;
            return new CommandUpdateScope(this);
        }

        public List<CommandModel> Commands => _commands;

        /// <summary>
        /// Built anew on each read and sorted by StartSeconds; UpdateCommandOverview raises a
        /// change for it whenever the commands change.
        /// </summary>
        public IReadOnlyList<LogicFlowEffect> FlowEffects => _commands
            .Select(LogicFlowEffect.FromCommand)
            .OrderBy(effect => effect.StartSeconds)
            .ToArray();

        public bool HasMissingTargets => _unresolvedCommands.Count > 0;

        /// <summary>
        /// With one unresolved command the singular text is used; with three it reads "3 effects
        /// refer to ...".
        /// </summary>
        public string MissingTargetsMessage => _unresolvedCommands.Count == 1
            ? "1 effect refers to an Object or Logic Component that no longer exists."
            : $"{_unresolvedCommands.Count} effects refer to Objects or Logic Components that no longer exist.";

        public static ICollectionView Outputs => _outputs;
        public static ICollectionView Lights => _lights;
        public static ICollectionView ControlObjects => _controlObjects;
        public static ICollectionView ExternalObjects => _externalObjects;
        public static ICollectionView Variables => _variables;
        public static ICollectionView Locks => _locks;
        public static ICollectionView Switches => _switches;
        public static ICollectionView Operations => _operations;

        /// <summary>
        /// Created on the first read and cached after that. It draws from the eight static views in
        /// the listed order, starting with lights and ending with variables.
        /// </summary>
        public ObjectPickerViewModel ObjectPicker => _objectPicker ??= new ObjectPickerViewModel(
                Lights.Cast<ObjectModel>()
                    .Concat(Locks.Cast<ObjectModel>())
                    .Concat(Switches.Cast<ObjectModel>())
                    .Concat(Operations.Cast<ObjectModel>())
                    .Concat(ControlObjects.Cast<ObjectModel>())
                    .Concat(ExternalObjects.Cast<ObjectModel>())
                    .Concat(Outputs.Cast<ObjectModel>())
                    .Concat(Variables.Cast<ObjectModel>()),
                RoomDirector.Instance.RoomOverviewViewModel,
                new ObjectPickerState(),
                selectedObject: null);

        public event PropertyChangedEventHandler PropertyChanged;
        public event System.EventHandler<CancelEventArgs> CommitEditsRequested;
        public static ConnectionModel ConnectionModel => ConnectionService.Instance.ConnectionModel;
        public static PreferencesViewModel Preferences => RoomDirector.Instance.Preferences;
        public int TestRepeatCount { get; set; }
        public double TestRepeatInterval { get; set; } = 1.0d;

        /// <summary>
        /// Any handler can set Cancel to veto. With no handler attached, the result is true.
        /// </summary>
        internal bool TryCommitEdits()
        {
            var args = new CancelEventArgs();
            CommitEditsRequested?.Invoke(this, args);
            return !args.Cancel;
        }

        /// <summary>
        /// Empty until a timebar list is attached, and again after ReleaseTimeBarList.
        /// </summary>
        public IEnumerable<ObjectTimeBarModel> TimeBars
            => _timeBarList?.ObjectTimeBarModels ?? [];

        protected void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Runs once before the type is first used, so RoomDirector.Instance and its collections
        /// must already exist. Live sorting re-sorts a view when the sort property of an item
        /// changes. Outputs, external objects, variables, lights and control objects sort by Id;
        /// locks, switches and operations sort by Name.
        /// </summary>
        static CommandSequenceModel()
        {
            _outputs = new ListCollectionView(RoomDirector.Instance.OutputViewModel.ItemCollection) { IsLiveSorting = true };
            _outputs.SortDescriptions.Add(new SortDescription("Id", ListSortDirection.Ascending));
            ListCollectionView externalObjects = new(RoomDirector.Instance.ExternalObjectViewModel.ItemCollection);
            // Hides external objects of type Room, so the room itself is never offered as an
            // effect target.
            externalObjects.Filter = delegate (object item)
            {
                return item is ExternalObjectModel externalObject &&
                    externalObject.ObjectType != SmartObjectType.Room;
            };
            externalObjects.IsLiveSorting = true;
            _externalObjects = externalObjects;
            _externalObjects.SortDescriptions.Add(new SortDescription("Id", ListSortDirection.Ascending));
            _variables = new ListCollectionView(RoomDirector.Instance.InternalObjectViewModel.ItemCollection){ IsLiveSorting = true };
            _variables.SortDescriptions.Add(new SortDescription("Id", ListSortDirection.Ascending));
            ListCollectionView light = new(RoomDirector.Instance.ObjectCollection);
            // Lights come from the full object collection, filtered down to LightModel instances.
            light.Filter = delegate(object item)
            {
                return item is LightModel;
            };
            light.IsLiveSorting = true;
            _lights = light;
            _lights.SortDescriptions.Add(new SortDescription("Id", ListSortDirection.Ascending));
            _controlObjects = new ListCollectionView(RoomDirector.Instance.ControlObjectViewModel.ItemCollection){ IsLiveSorting = true };
            _controlObjects.SortDescriptions.Add(new SortDescription("Id", ListSortDirection.Ascending));
            _locks = new ListCollectionView(RoomDirector.Instance.LogicComponentViewModel.LockCollection){ IsLiveSorting = true };
            _locks.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
            _switches = new ListCollectionView(RoomDirector.Instance.LogicComponentViewModel.SwitchCollection){ IsLiveSorting = true };
            _switches.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
            _operations = new ListCollectionView(RoomDirector.Instance.LogicComponentViewModel.OperationCollection){ IsLiveSorting = true };
            _operations.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
        }

        public CommandSequenceModel() : this([])
        {
        }

        public CommandSequenceModel(IEnumerable<CommandModel> commands) : this(commands, null)
        {
        }

        public CommandSequenceModel(IEnumerable<CommandModel> commands, IEnumerable<string> timelineObjectOrder)
        {
            // Copies the input so later sorting and removal never touch the caller's sequence.
            _commands = [.. commands];

            foreach (var objectId in (timelineObjectOrder ?? []).Where(id => !string.IsNullOrEmpty(id)).Distinct())
            {
                TimelineObjectOrder.Add(objectId);
            }

            // Ranks ids with the explicit order first, then any command ids not yet listed, in the
            // order they first appear. Example: order [B] with commands on A, B, A, null gives
            // ranks B=0, A=1.
            var order = TimelineObjectOrder
                .Concat(_commands.Select(command => command.ObjectId))
                .Where(id => id != null)
                .Distinct()
                .Select((id, index) => (id, index))
                .ToDictionary(item => item.id, item => item.index);

            // Null ids sort last through int.MaxValue. OrderBy is stable, so commands with equal
            // rank keep their relative order; the example above yields B, A, A, null.
            _commands = [.. _commands.OrderBy(command => command.ObjectId == null ? int.MaxValue : order[command.ObjectId])];

            foreach (CommandModel command in _commands)
            {
                // Each command in _commands is hooked here. UpdateCommandList, DeleteCommand and
                // DeleteObject unhook commands that leave the list.
                command.PropertyChanged += Command_PropertyChanged;
            }
            // Sets Duration from the latest command end time before any timebar list is attached.
            UpdateCommandOverview();
        }

        public string Id
        {
            get
            {
                return _id;
            }
            set
            {
                if (value != _id)
                {
                    _id = value;
                    NotifyPropertyChanged("Id");
                }
            }
        }

        public ObjectTimeBarModel SelectedTimeBar
        {
            get
            {
                return _selectedTimeBar;
            }
            set
            {
                if (_selectedTimeBar != value)
                {
                    _selectedTimeBar = value;
                    NotifyPropertyChanged("SelectedTimeBar");
                }
            }
        }

        public bool IsDragging
        {
            get
            {
                return _isDragging;
            }
            set
            {
                if (_isDragging != value)
                {
                    _isDragging = value;
                    NotifyPropertyChanged("IsDragging");
                }
            }
        }

        public CommandModel SelectedItem
        {
            get
            {
                return _selectedItem;
            }
            set
            {
                if (_selectedItem != value)
                {
                    _selectedItem = value;
                    NotifyPropertyChanged("SelectedItem");
                }
            }
        }

        public string CommandOverview
        {
            get
            {
                // The text is cached. UpdateCommandOverview clears the cache so the next read
                // rebuilds it; with no commands, whatever is stored is returned unchanged.
                if (string.IsNullOrEmpty(_commandOverview) && _commands.Count > 0)
                {
                    // Commands whose target is missing give a null name, which string.Join writes
                    // as an empty entry. Names are deduplicated, so targets A, A, B give "A, B".
                    string objects = string.Join(", ", _commands.Select(c => GetObject(c.ObjectId)?.Name).Distinct());
                    _commandOverview = $"Duration: {Duration.TotalSeconds:F1}s, Involved Objects:\n{objects}";
                }
                return _commandOverview;
            }
            set
            {
                if (_commandOverview != value)
                {
                    _commandOverview = value;
                    NotifyPropertyChanged("CommandOverview");
                }
            }
        }

        public TimeSpan Duration
        {
            get
            {
                return _duration;
            }
            set
            {
                if (_duration != value)
                {
                    _duration = value;
                    NotifyPropertyChanged("Duration");
                }
            }
        }

        /// <summary>
        /// Searches the object collection and the three logic component collections on every call
        /// and returns the first item with a matching Id, or null.
        /// </summary>
        private static ObjectModel GetObject(string objectId)
        {
            return RoomDirector.Instance.ObjectCollection
                .Concat<ObjectModel>(RoomDirector.Instance.LogicComponentViewModel.OperationCollection)
                .Concat<ObjectModel>(RoomDirector.Instance.LogicComponentViewModel.LockCollection)
                .Concat<ObjectModel>(RoomDirector.Instance.LogicComponentViewModel.SwitchCollection)
                .FirstOrDefault(item => item.Id == objectId);
        }

        /// <summary>
        /// Returns null when no timebar list is attached. Otherwise it looks for a track by object
        /// reference and adds a new track if none exists.
        /// </summary>
        internal ObjectTimeBarModel CreateOrGetTimeBar(ObjectModel selectedItem)
        {
            if (_timeBarList != null)
            {
                // Object of a drag can have no timebar yet
                ObjectTimeBarModel objectTB = _timeBarList.ObjectTimeBarModels.FirstOrDefault(otb => otb.ObjectModel == selectedItem);
                if (objectTB == null)
                {
                    objectTB = new ObjectTimeBarModel(selectedItem);

                    // Add it to TimeBarListView
                    _timeBarList.AddTimeBar(objectTB);
                }
                return objectTB;
            }
            return null;
        }

        public void DeleteCommand(CommandModel model)
        {
            if (model == null) return;
            // An unresolved command lives in no track, so this removal plus the UpdateCommandList
            // call below is what drops it from the flat list.
            _unresolvedCommands.Remove(model);

            if (_timeBarList != null)
            {
                // Only the track's collection changes in this branch; _commands is left for
                // UpdateCommandList to rebuild.
                ObjectTimeBarModel timeBarModel = _timeBarList.ObjectTimeBarModels.Where(otb => otb.Commands.Contains(model)).FirstOrDefault();
                if (timeBarModel != null)
                {
                    timeBarModel.Commands.Remove(model);
                }
                else
                {
                    UpdateCommandList();
                }
            }
            else
            {
                // With no timebar list, the flat list is edited directly, so unhooking,
                // recomputing Duration and scheduling the update all happen here.
                if (_commands.Remove(model))
                {
                    model.PropertyChanged -= Command_PropertyChanged;
                    UpdateCommandOverview();
                    ConnectionService.Instance.ScheduleEffectSequenceUpdate();
                }
            }
            if (SelectedItem == model)
            {
                SelectedItem = null;
            }
            NotifyMissingTargets();
        }

        /// <summary>
        /// Does nothing unless effect sequence editing is enabled.
        /// </summary>
        public void RemoveMissingTargetEffects()
        {
            if (!RoomDirector.Instance.EffectSequenceEditEnabled)
            {
                return;
            }

            // The ids are copied to an array first, because DeleteObject removes entries from
            // _commands, the same list Commands returns, while the loop runs.
            foreach (string objectId in Commands
                .Where(command => GetObject(command.ObjectId) == null)
                .Select(command => command.ObjectId)
                .Distinct()
                .ToArray())
            {
                DeleteObject(objectId);
            }
        }

        private void NotifyMissingTargets()
        {
            NotifyPropertyChanged(nameof(HasMissingTargets));
            NotifyPropertyChanged(nameof(MissingTargetsMessage));
        }

        /// <summary>
        /// Replaces any attached list, clears the new one and rebuilds all tracks from _commands
        /// and TimelineObjectOrder, so calling it again fully re-derives the layout.
        /// </summary>
        public void SetTimeBarList(TimeBarList timeBarList)
        {
            ReleaseTimeBarList();
            timeBarList.Clear();
            _timeBarList = timeBarList;
            _unresolvedCommands.Clear();

            using (timeBarList.DeferUpdates())
            {
                RoomDirector roomDirector = RoomDirector.Instance;
                // Maps each non-null Id to the first object carrying it, compared ordinally; later
                // objects with the same Id are ignored.
                Dictionary<string, ObjectModel> objects = roomDirector.ObjectCollection
                    .Concat<ObjectModel>(roomDirector.LogicComponentViewModel.OperationCollection)
                    .Concat<ObjectModel>(roomDirector.LogicComponentViewModel.LockCollection)
                    .Concat<ObjectModel>(roomDirector.LogicComponentViewModel.SwitchCollection)
                    .Where(item => item.Id != null)
                    .GroupBy(item => item.Id, StringComparer.Ordinal)
                    .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);

                Dictionary<ObjectModel, ObjectTimeBarModel> timeBars = [];
                // Tracks named in TimelineObjectOrder come first and are created even when they
                // hold no commands.
                foreach (var objectId in TimelineObjectOrder)
                {
                    // Skips ids with no object. It also skips an id listed twice, which
                    // RenameObject can cause when the new id is already in the order.
                    if (!objects.TryGetValue(objectId, out ObjectModel objectModel) || timeBars.ContainsKey(objectModel))
                    {
                        continue;
                    }

                    ObjectTimeBarModel timeBar = new(objectModel);
                    timeBars.Add(objectModel, timeBar);
                    timeBarList.AddTimeBar(timeBar);
                }

                // Any remaining targets get tracks in order of first command. A command with a
                // null or unknown ObjectId goes to _unresolvedCommands instead.
                foreach (CommandModel command in _commands)
                {
                    if (command.ObjectId != null && objects.TryGetValue(command.ObjectId, out ObjectModel objectModel))
                    {
                        if (!timeBars.TryGetValue(objectModel, out ObjectTimeBarModel timeBar))
                        {
                            timeBar = new ObjectTimeBarModel(objectModel);
                            timeBars.Add(objectModel, timeBar);
                            timeBarList.AddTimeBar(timeBar);
                        }
                        timeBar.Commands.Add(command);
                        continue;
                    }

                    _unresolvedCommands.Add(command);
                }
                NotifyMissingTargets();

                // Derive per-effect snapping from timing: a transition snaps when its
                // point in time matches the start or a neighbouring effect.
                foreach (ObjectTimeBarModel timeBarModel in _timeBarList.ObjectTimeBarModels)
                {
                    // Trigger times are sorted so BinarySearch can find where a transition's point
                    // in time falls among the track's commands.
                    CommandModel[] ordered = timeBarModel.Commands.OrderBy(command => command.TriggerTimeSeconds).ToArray();
                    double[] times = ordered.Select(command => command.TriggerTimeSeconds).ToArray();
                    foreach (CommandModel transitionCommand in timeBarModel.Commands.Where(cmd => cmd.UsesCompletionTime))
                    {
                        // BinarySearch returns the index of a match, or the bitwise complement of
                        // the insertion point. Only the entries at index-1 to index+1 are checked.
                        int index = System.Array.BinarySearch(times, transitionCommand.CommandPointInTime.TotalSeconds);
                        if (index < 0)
                        {
                            index = ~index;
                        }

                        // Example: times [0, 2, 5] and a point at 2.003. No exact match gives
                        // insertion point 2, so indexes 1 and 2 are checked, and |2.003-2| < 0.005
                        // snaps. The start at 0 is tested first.
                        bool snap = CanSnapTo(transitionCommand, 0.0);
                        for (int i = System.Math.Max(0, index - 1); !snap && i < System.Math.Min(ordered.Length, index + 2); i++)
                        {
                            // A transition never snaps to its own trigger time.
                            snap = !ReferenceEquals(ordered[i], transitionCommand) && CanSnapTo(transitionCommand, times[i]);
                        }

                        transitionCommand.DurationFromPrevious = snap;
                    }
                }

                _timeBarList.TimeBarListModified += TimeBarList_TimeBarListModified;
                _timeBarList.TrackOrderChanged += TimeBarList_TrackOrderChanged;
            }
        }

        private static bool CanSnapTo(CommandModel transitionCommand, double timeToMatchSeconds)
        {
            // Tolerance is 5 milliseconds, strictly less than.
            return System.Math.Abs(transitionCommand.CommandPointInTime.TotalSeconds - timeToMatchSeconds) < 0.005;
        }

        /// <summary>
        /// Unhooks both events and forgets the list; does nothing when none is attached.
        /// </summary>
        public void ReleaseTimeBarList()
        {
            if (_timeBarList != null)
            {
                _timeBarList.TimeBarListModified -= TimeBarList_TimeBarListModified;
                _timeBarList.TrackOrderChanged -= TimeBarList_TrackOrderChanged;
                _timeBarList = null;
            }
        }

        private void TimeBarList_TimeBarListModified(object sender, TimeBarListModifiedEventArgs e)
        {
            UpdateCommandList();
        }

        private void TimeBarList_TrackOrderChanged(object sender, System.EventArgs e)
        {
            // Track ids in display order, deduplicated.
            string[] currentOrder = _timeBarList.ObjectTimeBarModels.Select(track => track.ObjectModel.Id).Distinct().ToArray();
            // Reorders TimelineObjectOrder in place with Move and Insert rather than replacing it.
            // Example: order [A, B, C] and tracks [B, A] give Move(1, 0) to [B, A, C], then the
            // trim loop leaves [B, A].
            for (int index = 0; index < currentOrder.Length; index++)
            {
                if (index < TimelineObjectOrder.Count && TimelineObjectOrder[index] == currentOrder[index])
                {
                    continue;
                }

                int existingIndex = TimelineObjectOrder.IndexOf(currentOrder[index]);
                if (existingIndex >= 0)
                {
                    TimelineObjectOrder.Move(existingIndex, index);
                }
                else
                {
                    TimelineObjectOrder.Insert(index, currentOrder[index]);
                }
            }

            // Removes entries beyond the track count, including ids whose tracks no longer exist.
            while (TimelineObjectOrder.Count > currentOrder.Length)
            {
                TimelineObjectOrder.RemoveAt(TimelineObjectOrder.Count - 1);
            }

            // Rebuilds the flat list so command order follows the new track order.
            UpdateCommandList();
        }

        private void UpdateCommandList()
        {
            // Flattens tracks in display order, then appends unresolved commands. With no timebar
            // list, only the unresolved commands remain.
            List<CommandModel> commands = _timeBarList
                ?.ObjectTimeBarModels
                .SelectMany(track => track.Commands)
                .Concat(_unresolvedCommands)
                .ToList();
            commands ??= [.. _unresolvedCommands];

            // An unchanged sequence returns early, so no handler churn and no sequence update
            // happen.
            if (_commands.SequenceEqual(commands))
            {
                return;
            }

            // All old commands are unhooked before the new ones are hooked, so a command in both
            // lists ends up with exactly one handler.
            foreach (CommandModel command in _commands)
            {
                command.PropertyChanged -= Command_PropertyChanged;
            }

            _commands = commands;
            // Clears the selection if the selected command has left the sequence.
            if (_selectedItem != null && !_commands.Contains(_selectedItem))
            {
                SelectedItem = null;
            }
            UpdateCommandOverview();

            foreach (CommandModel command in _commands)
            {
                command.PropertyChanged += Command_PropertyChanged;
            }
            ConnectionService.Instance.ScheduleEffectSequenceUpdate();
        }

        private void Command_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Selection and snapping flag changes do not alter the sequence sent to the
            // connection, so they are ignored.
            if (e.PropertyName is nameof(CommandModel.IsSelected) or nameof(CommandModel.DurationFromPrevious))
            {
                return;
            }

            // Inside a DeferCommandUpdates scope, the change is only recorded;
            // CommandUpdateScope.Dispose runs the refresh later.
            if (_deferCommandUpdates > 0)
            {
                _commandUpdatePending = true;
                return;
            }

            UpdateCommandOverview();
            ConnectionService.Instance.ScheduleEffectSequenceUpdate();
        }

        private void UpdateCommandOverview()
        {
            // Duration is the latest command end time, or zero for an empty sequence.
            TimeSpan duration = TimeSpan.Zero;
            if (_commands.Count > 0)
            {
                duration = _commands.Max(cmd => cmd.GetEndTime());
            }
            Duration = duration;
            // Clears the cached text so the CommandOverview getter rebuilds it with the new
            // Duration.
            _commandOverview = null;
            NotifyPropertyChanged(nameof(CommandOverview));
            NotifyPropertyChanged(nameof(FlowEffects));
        }

        /// <summary>
        /// Reports whether any command targets the id, adding a line naming this sequence to
        /// referenceInfoList when one is given.
        /// </summary>
        public bool ContainsObject(string objectId, List<string> referenceInfoList)
        {
            if (Commands.Any(c => c.ObjectId == objectId))
            {
                referenceInfoList?.Add($"Command Sequence: {Id}");
                return true;
            }
            return false;
        }

        public void RenameObject(string oldObjectId, string newObjectId)
        {
            // Renames every matching entry, which can leave the same id twice if newObjectId was
            // already in the order.
            for (int i = 0; i < TimelineObjectOrder.Count; i++)
            {
                if (TimelineObjectOrder[i] == oldObjectId)
                {
                    TimelineObjectOrder[i] = newObjectId;
                }
            }

            // The query is lazy and re-runs at each enumeration, so it must be read before
            // ObjectId is changed in the loop below.
            var commands = Commands.Where(c => c.ObjectId == oldObjectId);
            if (commands.Any())
            {
                // Detaching and reattaching makes SetTimeBarList rebuild all tracks, so renamed
                // commands move under the track of the object with the new id.
                TimeBarList oldTimebarList = _timeBarList;
                // Detach to remove event handlers
                if (oldTimebarList != null)
                {
                    ReleaseTimeBarList();
                }

                foreach (CommandModel command in commands)
                {
                    command.ObjectId = newObjectId;
                }
                // Reattach
                if (oldTimebarList != null)
                {
                    SetTimeBarList(oldTimebarList);
                }
                UpdateCommandOverview();
            }
        }

        public void DeleteObject(string objectId)
        {
            // Proceeds when the id was only in the track order with no commands, so its empty
            // track also disappears.
            bool orderChanged = TimelineObjectOrder.Remove(objectId);
            CommandModel[] commands = Commands.Where(c => c.ObjectId == objectId).ToArray();
            if (commands.Any() || orderChanged)
            {
                // The list is detached while commands are removed and reattached afterwards, which
                // rebuilds the tracks without the deleted object.
                TimeBarList oldTimebarList = _timeBarList;
                // Detach to remove event handlers
                if (oldTimebarList != null)
                {
                    ReleaseTimeBarList();
                }

                foreach (CommandModel command in commands)
                {
                    command.PropertyChanged -= Command_PropertyChanged;
                    _commands.Remove(command);
                    _unresolvedCommands.Remove(command);

                    if (SelectedItem == command)
                    {
                        SelectedItem = null;
                    }
                }

                // Clears the track selection if it pointed at the deleted object.
                if (SelectedTimeBar?.ObjectModel.Id == objectId)
                {
                    SelectedTimeBar = null;
                }

                // Reattach
                if (oldTimebarList != null)
                {
                    SetTimeBarList(oldTimebarList);
                }
                UpdateCommandOverview();
                NotifyMissingTargets();
                ConnectionService.Instance.ScheduleEffectSequenceUpdate();
            }
        }

        /// <summary>
        /// The Id this sequence runs under: its own Id, or the Id the logic
        /// engine derives for the currently selected event.
        /// </summary>
        /// <returns>The sequence Id, or null when nothing runs right now.</returns>
        private string GetRuntimeSequenceId()
        {
            string sequenceId = Id;
            if (string.IsNullOrEmpty(sequenceId))
            {
                LogicComponentModel logicComponent = RoomDirector.Instance.LogicComponentViewModel.CurrentLogicComponent;
                if (logicComponent?.CurrentEvent == null)
                {
                    return null;
                }

                // Example: component "X" on a Condition event with ConditionId "c1" gives
                // "X.Condition.c1"; other event types stop after the event type.
                sequenceId = logicComponent.Id + "." + logicComponent.CurrentEvent.EventType;
                if (logicComponent.CurrentEvent.EventType is EventType.Condition or EventType.OnCondition)
                {
                    sequenceId += "." + logicComponent.CurrentEvent.ConditionId;
                }
            }
            return sequenceId;
        }

        public async Task SendStartAsync()
        {
            // Nothing is sent when no runtime id can be formed. The repeat count and interval go
            // along with the test request.
            string sequenceId = GetRuntimeSequenceId();
            if (sequenceId != null)
            {
                await ConnectionService.Instance.TestCommandSequence(sequenceId, TestRepeatCount, TestRepeatInterval);
            }
        }

        public async Task SendStopAsync()
        {
            string sequenceId = GetRuntimeSequenceId();
            // A stop is only queued while the connection is in TestOperational mode.
            if (sequenceId != null && ConnectionModel.TestMode == TestMode.TestOperational)
            {
                await ConnectionService.Instance.HubConnector.EnqueueAction(sequenceId, ActionType.StopSequence);
            }
        }

        /// <summary>
        /// Returned by DeferCommandUpdates; each instance undoes one level of deferral.
        /// </summary>
        private sealed class CommandUpdateScope : IDisposable
        {
            private CommandSequenceModel _owner;
            public CommandUpdateScope(CommandSequenceModel owner)
            {
                _owner = owner;
            }

            public void Dispose()
            {
                // Clearing _owner first makes a second Dispose do nothing, so the counter is never
                // decremented twice.
                CommandSequenceModel owner = _owner;
                _owner = null;
                if (owner == null)
                {
                    return;
                }

                // Only the scope that brings the depth to zero flushes, and only if some command
                // changed meanwhile; the refresh mirrors Command_PropertyChanged.
                if (--owner._deferCommandUpdates == 0 && owner._commandUpdatePending)
                {
                    owner._commandUpdatePending = false;
                    owner.UpdateCommandOverview();
                    ConnectionService.Instance.ScheduleEffectSequenceUpdate();
                }
            }
        }
    }
}
