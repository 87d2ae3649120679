/*
 * View model for one logic component's status panel. Setup takes the component's monitored object
 * ids plus its output id and splits the room's objects into two lists ordered by Id: inputs, which
 * are non-component objects wrapped in ObjectControlModel, and outputs, which are switch, lock and
 * operation components. HandleGameStateUpdated combines TaskState with the connection's global
 * GameState to set the state text, the Can* flags and ShowTestStartButtons. Setting TaskState
 * calls it, and it is public so it can run again when the game state changes. IsOn drives
 * SwitchStateText.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.CoreConnection;

namespace Calvavio.ErcDesigner.DataModels;

public class TaskModel : INotifyPropertyChanged
{
    private PresentationType _presentationType;
    private bool _isRoomStart;
    private TaskState _taskState;
    private bool _isOn;
    private bool _canActivate;
    private bool _canComplete;
    private bool _canReset;
    private bool _showTestStartButtons;
    private string? _taskStateText;
    private string? _switchStateText;

    private readonly ObservableCollection<ObjectControlModel> _inputStatusList = [];
    private readonly ObservableCollection<ObjectModel> _outputStatusList = [];

    public ObservableCollection<ObjectControlModel> InputStatusList => _inputStatusList;
    public ObservableCollection<ObjectModel> OutputStatusList => _outputStatusList;

    public event PropertyChangedEventHandler? PropertyChanged;

    private void NotifyPropertyChanged([CallerMemberName] string propertyName = "") {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public void Setup(LogicComponentModel lc) {
        // Clearing first stops a repeated Setup from piling entries onto the earlier ones.
        Clear();
        _presentationType = lc.PresentationType;
        // RoomStart is the only System component treated like Logic and Operation for emulation
        // and test start.
        _isRoomStart = lc.PresentationType == PresentationType.System && lc.Id == "RoomStart";

        // Inputs and outputs (not resources inside objects)
        var monitoringObjects = lc.ObjectsToMonitor.Distinct().ToList(); // ET-113: remove duplicates from objects to monitor
        // Adding the output id lets the component's output appear in the outputs list.
        if (!string.IsNullOrEmpty(lc.OutputId))
            monitoringObjects.Add(lc.OutputId);
        
        // Separate inputs and outputs
        var inputs = RoomDirector.Instance.ObjectCollection.Where(model =>
            model.ResourceType is not ResourceType.LogicComponentSwitch and not ResourceType.LogicComponentLock and not ResourceType.LogicComponentOperation &&
            monitoringObjects.Contains(model.Id)
        ).OrderBy(x => x.Id);

        var outputs = RoomDirector.Instance.ObjectCollection.Where(model =>
            model.ResourceType is ResourceType.LogicComponentSwitch or ResourceType.LogicComponentLock or ResourceType.LogicComponentOperation &&
            monitoringObjects.Contains(model.Id)
        ).OrderBy(x => x.Id);

        // Inputs added as status models
        _inputStatusList.AddRange(inputs.Select(inp => new ObjectControlModel(inp)));
        _outputStatusList.AddRange(outputs);

        // Setup does not reset IsOn or TaskState, so these texts use the values already held.
        DetermineSwitchStateText();
        HandleGameStateUpdated();
    }

    public void Clear() {
        _inputStatusList.Clear();
        _outputStatusList.Clear();
    }

    public TaskState TaskState {
        get => _taskState;
        set {
            if (_taskState != value) {
                _taskState = value;
                NotifyPropertyChanged();
            }
            // Runs even when the state is unchanged, so the flags also pick up a changed game
            // state.
            HandleGameStateUpdated();
        }
    }

    public void HandleGameStateUpdated() {
        var gameState = ConnectionService.Instance.ConnectionModel.GameState;
        // Ready and Running count as in configuration, while Unknown and Stopped count as not; any
        // other value counts as neither.
        var isRoomInConfiguration = gameState is GameState.Ready or GameState.Running;
        var isRoomNotInConfiguration = gameState is GameState.Unknown or GameState.Stopped;
        var emulationMode = _presentationType is PresentationType.Logic or PresentationType.Operation || _isRoomStart;

        // Inactive reads "Inactive" while the room is Ready or Running and "Ready" otherwise; an
        // unhandled state throws.
        TaskStateText = TaskState switch {
            TaskState.Unready => "Not Ready",
            TaskState.Inactive => isRoomInConfiguration ? "Inactive" : "Ready",
            TaskState.Active => "Active",
            TaskState.Completed => "Completed",
            _ => throw new NotImplementedException()
        };

        CanComplete = emulationMode && TaskState == TaskState.Active;
        CanActivate = emulationMode && isRoomInConfiguration && TaskState == TaskState.Inactive;

        // Handling tasks that can only being used individually.
        // These are: Activate, Complete, Reset
        // Reset and Test start must also be handled, but it can be used for all the tasks.
        CanReset = emulationMode && TaskState is TaskState.Active or TaskState.Completed;

        // Example: a Logic component that is Inactive while the game is Stopped shows the buttons;
        // once the game is Ready it does not.
        var newShowTestStartButtons = 
            (_presentationType is PresentationType.Logic or PresentationType.Operation || _isRoomStart) && 
            TaskState is TaskState.Unready or TaskState.Inactive && 
            isRoomNotInConfiguration;

        // ShowTestStartButtons has no setter, so the notification is raised here, and only on
        // change.
        if (_showTestStartButtons != newShowTestStartButtons) {
            _showTestStartButtons = newShowTestStartButtons;
            NotifyPropertyChanged(nameof(ShowTestStartButtons));
        }
    }

    public bool ShowTestStartButtons => _showTestStartButtons;

    public bool IsOn {
        get => _isOn;
        set {
            if (_isOn != value) {
                _isOn = value;
                NotifyPropertyChanged();
            }
            // Recomputed on every assignment, even when the value is unchanged.
            DetermineSwitchStateText();
        }
    }

    public bool CanReset {
        get => _canReset;
        set {
            if (_canReset != value) {
                _canReset = value;
                NotifyPropertyChanged();
            }
        }
    }

    public bool CanComplete {
        get => _canComplete;
        set {
            if (_canComplete != value) {
                _canComplete = value;
                NotifyPropertyChanged();
            }
        }
    }

    public bool CanActivate {
        get => _canActivate;
        set {
            if (_canActivate != value) {
                _canActivate = value;
                NotifyPropertyChanged();
            }
        }
    }

    public string? SwitchStateText {
        get => _switchStateText;
        set {
            if (_switchStateText != value) {
                _switchStateText = value;
                NotifyPropertyChanged();
            }
        }
    }

    public string? TaskStateText {
        get => _taskStateText;
        set {
            if (_taskStateText != value) {
                _taskStateText = value;
                NotifyPropertyChanged();
            }
        }
    }

    private void DetermineSwitchStateText() {
        // Lock components read Locked or Unlocked; all other types read On or Off.
        if (_presentationType == PresentationType.Lock) {
            SwitchStateText = _isOn ? "Locked" : "Unlocked";
            return;
        }

        SwitchStateText = _isOn ? "On" : "Off";
    }
}
