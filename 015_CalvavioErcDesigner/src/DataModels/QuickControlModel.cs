/*
 * Holds the editable settings of one quick control and keeps its dependent choices consistent as
 * the user edits them. Every property setter goes through SetField, which raises PropertyChanged
 * only on a real change; the setter then clears choices that no longer fit, rebuilds the filtered
 * lists (targets, functions, game-host controls, hints) and re-raises the summary properties that
 * read the changed value. The full target and hint lists arrive through SetTargets and SetHints,
 * and the filtered lists and id lookups read them from there. The model also subscribes to its
 * current target, its selected hint and each condition, so that renames and lock changes reach the
 * summaries.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcBasicsUi.Helpers;

namespace Calvavio.ErcDesigner.DataModels;

public class QuickControlModel : INotifyPropertyChanged
{
    private string _name;
    private string _key;
    private bool _availableWhenGameRunning = true;
    private bool _availableWhenGameStopped = true;
    private QuickControlKeyModifiers _modifiers;
    private QuickControlTriggerType _triggerType = QuickControlTriggerType.KeyboardShortcut;
    private QuickControlCommandType _commandType;
    private QuickControlTargetType _targetType;
    private LogicComponentModel _target;
    private QuickControlFunction _function;
    private int _unlockDurationSeconds = 5;
    private GameHostControlCategory _gameHostCategory;
    private GameHostControl _gameHostControl;
    private HintModel _specificHint;
    private string _microphoneDestinationId;
    private Calvavio.ErcDesigner.ViewModels.ObjectPickerViewModel _targetPicker;
    /// <summary>
    /// True while the picker's selection is being copied into TargetType and Target, so that the
    /// Target setter does not push the same object back into the picker and start a loop of change
    /// events.
    /// </summary>
    private bool _applyingPickedTarget;
    private CfgAttribute[] _commandAttributes = [];
    /// <summary>
    /// Full lists from SetTargets and SetHints; the Available collections hold only the filtered,
    /// sorted subset, and the id setters search these full arrays.
    /// </summary>
    private LogicComponentModel[] _allTargets = [];
    private HintModel[] _allHints = [];
    /// <summary>
    /// Conditions that currently hold a change handler, so a reset of Conditions can detach them.
    /// </summary>
    private readonly List<ConditionModel> _watchedConditions = new List<ConditionModel>();

    public ObservableCollection<ConditionModel> Conditions { get; } = new ObservableCollection<ConditionModel>();

    public ObservableCollection<LogicComponentModel> AvailableTargets { get; } = new ObservableCollection<LogicComponentModel>();

    public ObservableCollection<QuickControlFunction> AvailableFunctions { get; } = new ObservableCollection<QuickControlFunction>();

    public ObservableCollection<GameHostControl> AvailableGameHostControls { get; } = new ObservableCollection<GameHostControl>();

    public ObservableCollection<HintModel> AvailableHints { get; } = new ObservableCollection<HintModel>();

    public QuickControlModel(string id)
    {
        Id = id;
        // Conditions are watched so that adding, removing or editing a condition refreshes
        // TriggerSummary.
        Conditions.CollectionChanged += Conditions_CollectionChanged;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public string Id { get; }

    public string Name
    {
        get => _name;
        set => SetField(ref _name, value);
    }

    public bool AvailableWhenGameRunning
    {
        get => _availableWhenGameRunning;
        set
        {
            if (SetField(ref _availableWhenGameRunning, value))
                NotifyPropertyChanged(nameof(AvailabilitySummary));
        }
    }

    public bool AvailableWhenGameStopped
    {
        get => _availableWhenGameStopped;
        set
        {
            if (SetField(ref _availableWhenGameStopped, value))
                NotifyPropertyChanged(nameof(AvailabilitySummary));
        }
    }

    public QuickControlTriggerType TriggerType
    {
        get => _triggerType;
        set
        {
            if (SetField(ref _triggerType, value))
                NotifyPropertyChanged(nameof(TriggerSummary));
        }
    }

    /// <summary>
    /// A microphone routing hold may only be triggered by a key, so the condition trigger is
    /// offered only when that control is not selected.
    /// </summary>
    public QuickControlTriggerType[] AvailableTriggerTypes =>
        IsSelectedRoutingHold
            ? [QuickControlTriggerType.KeyboardShortcut]
            : [QuickControlTriggerType.KeyboardShortcut, QuickControlTriggerType.HardwareCondition];

    public string Key
    {
        get => _key;
        set
        {
            if (SetField(ref _key, value))
                NotifyPropertyChanged(nameof(TriggerSummary));
        }
    }

    /// <summary>
    /// The four Use…Modifier properties are views onto these flags, so every one of them is
    /// re-raised when the flags change.
    /// </summary>
    public QuickControlKeyModifiers Modifiers
    {
        get => _modifiers;
        set
        {
            if (SetField(ref _modifiers, value))
            {
                NotifyPropertyChanged(nameof(UseControlModifier));
                NotifyPropertyChanged(nameof(UseAltModifier));
                NotifyPropertyChanged(nameof(UseShiftModifier));
                NotifyPropertyChanged(nameof(UseWindowsModifier));
                NotifyPropertyChanged(nameof(TriggerSummary));
            }
        }
    }

    public bool UseControlModifier
    {
        get => HasModifier(QuickControlKeyModifiers.Control);
        set => SetModifier(QuickControlKeyModifiers.Control, value);
    }

    public bool UseAltModifier
    {
        get => HasModifier(QuickControlKeyModifiers.Alt);
        set => SetModifier(QuickControlKeyModifiers.Alt, value);
    }

    public bool UseShiftModifier
    {
        get => HasModifier(QuickControlKeyModifiers.Shift);
        set => SetModifier(QuickControlKeyModifiers.Shift, value);
    }

    public bool UseWindowsModifier
    {
        get => HasModifier(QuickControlKeyModifiers.Windows);
        set => SetModifier(QuickControlKeyModifiers.Windows, value);
    }

    public QuickControlCommandType CommandType
    {
        get => _commandType;
        set
        {
            // Dependent resets run only on a real change, so assigning the current command type
            // again keeps the existing settings.
            if (!SetField(ref _commandType, value))
                return;

            // The two command kinds share no settings. Switching to direct control drops the host
            // control and hint. Any other type drops the target (the TargetType setter clears it)
            // and the function, then rebuilds the host control list, which may select the first
            // control of the current category.
            if (value == QuickControlCommandType.Task)
            {
                GameHostControl = GameHostControl.None;
                SpecificHint = null;
            }
            else
            {
                TargetType = QuickControlTargetType.None;
                Function = QuickControlFunction.None;
                UpdateAvailableGameHostControls();
            }

            NotifyPropertyChanged(nameof(CommandSummary));
            NotifyPropertyChanged(nameof(CommandCategorySummary));
            NotifyPropertyChanged(nameof(ControlSummary));
            NotifyPropertyChanged(nameof(SelectSpecificHint));
            NotifyPropertyChanged(nameof(SelectMicrophoneDestination));
            NotifyPropertyChanged(nameof(IsMicrophoneHold));
            NotifyPropertyChanged(nameof(AvailableTriggerTypes));
        }
    }

    public QuickControlTargetType TargetType
    {
        get => _targetType;
        set
        {
            // A new target type clears Target before the list is rebuilt, so a target of the old
            // type never survives the switch.
            if (!SetField(ref _targetType, value))
                return;

            Target = null;
            RefreshAvailableTargets();
            NotifyPropertyChanged(nameof(CommandCategorySummary));
        }
    }

    public Calvavio.ErcDesigner.ViewModels.ObjectPickerViewModel TargetPicker
    {
        // The picker is created on first read and reused. It starts from the current Target, and
        // its selection flows back through the handler below.
        get
        {
            if (_targetPicker != null)
                return _targetPicker;

            _targetPicker = new Calvavio.ErcDesigner.ViewModels.ObjectPickerViewModel(
                PickerTargets(),
                RoomDirector.Instance.RoomOverviewViewModel,
                new Calvavio.ErcDesigner.ViewModels.ObjectPickerState(),
                Target,
                alignSelection: true);
            _targetPicker.PropertyChanged += (_, e) =>
            {
                // Only a change of SelectedObject is handled, and only when this model is not
                // itself the source of that change.
                if (e.PropertyName != nameof(Calvavio.ErcDesigner.ViewModels.ObjectPickerViewModel.SelectedObject) || _applyingPickedTarget)
                    return;

                _applyingPickedTarget = true;
                try
                {
                    if (_targetPicker.SelectedObject is LogicComponentModel picked)
                    {
                        // TargetType is set before Target because its setter clears Target and
                        // refilters the list. Setting Target second makes the picked object
                        // survive, since it now matches the new type. Candidates from
                        // PickerTargets are only locks, switches, operations, buttons, button
                        // feedback or displays, so the fallback arm covers displays.
                        TargetType = picked.PresentationType switch
                        {
                            PresentationType.Lock => QuickControlTargetType.Lock,
                            PresentationType.Switch => QuickControlTargetType.Switch,
                            PresentationType.Operation => QuickControlTargetType.Operation,
                            PresentationType.Button => QuickControlTargetType.Button,
                            PresentationType.Light => QuickControlTargetType.LED,
                            _ => QuickControlTargetType.Display,
                        };
                        Target = picked;
                    }
                    else
                    {
                        Target = null;
                    }
                }
                finally
                {
                    _applyingPickedTarget = false;
                }
            };
            return _targetPicker;
        }
    }

    private IEnumerable<ObjectModel> PickerTargets()
    {
        // A lazy iterator: it reads _allTargets each time it is enumerated, so an enumeration
        // after SetTargets sees the new array.
        foreach (var t in _allTargets)
        {
            switch (t.PresentationType)
            {
                case PresentationType.Lock:
                case PresentationType.Switch:
                case PresentationType.Operation:
                case PresentationType.Button:
                case PresentationType.Light:
                case PresentationType.Display7:
                    yield return t;
                    break;
            }
        }
    }

    public LogicComponentModel Target
    {
        get => _target;
        set
        {
            // The handler is always detached first and then attached to whatever is stored, so the
            // current target holds exactly one subscription even when the same object is assigned
            // again.
            if (_target != null)
                _target.PropertyChanged -= Target_PropertyChanged;

            if (!SetField(ref _target, value))
            {
                if (_target != null)
                    _target.PropertyChanged += Target_PropertyChanged;
                return;
            }

            if (_target != null)
                _target.PropertyChanged += Target_PropertyChanged;

            // Selections made in code are mirrored into an existing picker. During a picker-driven
            // change the guard stops the echo.
            if (!_applyingPickedTarget && _targetPicker != null)
                _targetPicker.SelectedObject = value;

            // A new target may support other functions, so the function list is rebuilt, and an
            // unsupported Function is replaced by the first supported one.
            UpdateAvailableFunctions();
            NotifyPropertyChanged(nameof(TargetId));
            NotifyPropertyChanged(nameof(TargetName));
            NotifyPropertyChanged(nameof(CommandSummary));
        }
    }

    public string TargetId
    {
        get => Target?.Id;
        // Looks the id up in the full target list, not the filtered one. An unknown or null id
        // clears Target.
        set => Target = _allTargets.FirstOrDefault(target => target.Id == value);
    }

    public string TargetName => Target?.Name;

    public QuickControlFunction Function
    {
        get => _function;
        set
        {
            if (SetField(ref _function, value))
            {
                NotifyPropertyChanged(nameof(CommandSummary));
                NotifyPropertyChanged(nameof(ControlSummary));
            }
        }
    }

    public int UnlockDurationSeconds
    {
        get => _unlockDurationSeconds;
        set
        {
            // Values below 1 are raised to 1, so 0 or -3 are stored as 1. The comparison uses the
            // clamped value, so setting 0 when 1 is already stored raises nothing.
            if (SetField(ref _unlockDurationSeconds, Math.Max(1, value)))
            {
                NotifyPropertyChanged(nameof(CommandSummary));
                NotifyPropertyChanged(nameof(ControlSummary));
            }
        }
    }

    public GameHostControlCategory GameHostCategory
    {
        get => _gameHostCategory;
        set
        {
            if (!SetField(ref _gameHostCategory, value))
                return;

            // A new category rebuilds the control list, which replaces the selected control with
            // the category's first one when it is not part of the new category.
            UpdateAvailableGameHostControls();
            NotifyPropertyChanged(nameof(CommandCategorySummary));
        }
    }

    public GameHostControl GameHostControl
    {
        get => _gameHostControl;
        set
        {
            if (!SetField(ref _gameHostControl, value))
                return;

            // A hint only matters for the specific-hint control, so any other control drops it.
            if (value != GameHostControl.ShowSpecificHint)
                SpecificHint = null;
            // Keeps the trigger inside AvailableTriggerTypes: a routing hold offers only the key
            // trigger, so a condition trigger is switched back to a key.
            if (IsSelectedRoutingHold)
                TriggerType = QuickControlTriggerType.KeyboardShortcut;

            NotifyPropertyChanged(nameof(SelectSpecificHint));
            NotifyPropertyChanged(nameof(SelectMicrophoneDestination));
            NotifyPropertyChanged(nameof(IsMicrophoneHold));
            NotifyPropertyChanged(nameof(AvailableTriggerTypes));
            NotifyPropertyChanged(nameof(CommandSummary));
            NotifyPropertyChanged(nameof(ControlSummary));
        }
    }

    public bool SelectSpecificHint =>
        CommandType == QuickControlCommandType.GameHost &&
        GameHostControl == GameHostControl.ShowSpecificHint;

    public bool SelectMicrophoneDestination =>
        CommandType == QuickControlCommandType.GameHost &&
        GameHostControl is GameHostControl.StartMicrophoneToSelectedPaInterface or GameHostControl.MicrophoneRouteToDestination;

    /// <summary>
    /// True for the push-to-talk, enable-for-target and routing-hold controls, and only under a
    /// host command.
    /// </summary>
    public bool IsMicrophoneHold =>
        CommandType == QuickControlCommandType.GameHost &&
        GameHostControl is GameHostControl.Microphone or GameHostControl.StartMicrophoneToSelectedPaInterface or GameHostControl.HoldSelectedMicrophoneRouting;

    private bool IsSelectedRoutingHold =>
        CommandType == QuickControlCommandType.GameHost &&
        GameHostControl == GameHostControl.HoldSelectedMicrophoneRouting;

    public string MicrophoneDestinationId
    {
        get => _microphoneDestinationId;
        set => SetField(ref _microphoneDestinationId, value);
    }

    public HintModel SpecificHint
    {
        get => _specificHint;
        set
        {
            // Same detach, store and reattach pattern as Target, so the selected hint keeps
            // exactly one subscription to its property changes.
            if (_specificHint != null)
                _specificHint.PropertyChanged -= SpecificHint_PropertyChanged;

            if (!SetField(ref _specificHint, value))
            {
                if (_specificHint != null)
                    _specificHint.PropertyChanged += SpecificHint_PropertyChanged;
                return;
            }

            if (_specificHint != null)
                _specificHint.PropertyChanged += SpecificHint_PropertyChanged;

            NotifyPropertyChanged(nameof(SpecificHintId));
            NotifyPropertyChanged(nameof(CommandSummary));
        }
    }

    public string SpecificHintId
    {
        get => SpecificHint?.Id;
        // Searches the full hint list; an unknown or null id clears the hint.
        set => SpecificHint = _allHints.FirstOrDefault(hint => hint.Id == value);
    }

    public CfgAttribute[] CommandAttributes
    {
        get => _commandAttributes;
        // Null is stored as an empty array, so readers never see null. No change event is raised.
        set => _commandAttributes = value ?? [];
    }

    public string TriggerSummary
    {
        get
        {
            // A condition trigger lists every condition joined by " AND ", and each condition
            // falls back to its ObjectId when it has no Expression.
            if (TriggerType == QuickControlTriggerType.HardwareCondition)
                return Conditions.Count == 0 ? "No condition" : string.Join(" AND ", Conditions.Select(condition => condition.Expression ?? condition.ObjectId));

            if (string.IsNullOrWhiteSpace(Key))
                return "No shortcut";

            // Modifiers always appear in the fixed order Ctrl, Alt, Shift, Win before the key. For
            // example, Control|Shift with key F5 gives "Ctrl+Shift+F5".
            var modifiers = new List<string>();
            if (UseControlModifier) modifiers.Add("Ctrl");
            if (UseAltModifier) modifiers.Add("Alt");
            if (UseShiftModifier) modifiers.Add("Shift");
            if (UseWindowsModifier) modifiers.Add("Win");
            modifiers.Add(Key);
            return string.Join("+", modifiers);
        }
    }

    public string CommandSummary
    {
        get
        {
            // A direct control counts as configured only when it has both a target and a function.
            // The text is the target name, a colon, then ControlSummary.
            if (CommandType == QuickControlCommandType.Task)
                return Target != null && Function != QuickControlFunction.None
                    ? $"{Target.Name}: {ControlSummary}"
                    : "Not configured";

            // A host control is unconfigured when none is chosen, or when it is the specific-hint
            // control and no hint is selected. The hint name is added only in the hint case.
            if (GameHostControl == GameHostControl.None ||
                (GameHostControl == GameHostControl.ShowSpecificHint && SpecificHint == null))
                return "Not configured";

            return GameHostControl == GameHostControl.ShowSpecificHint
                ? $"{GetDisplayName(GameHostControl)}: {SpecificHint.Name}"
                : GetDisplayName(GameHostControl);
        }
    }

    public string CommandCategorySummary =>
        CommandType == QuickControlCommandType.Task
            ? GetDisplayName(TargetType)
            : GetDisplayName(GameHostCategory);

    /// <summary>
    /// The timed unlock is the only function that shows its duration. With a duration of 5 it reads
    /// the function's display name followed by " (5 s)".
    /// </summary>
    public string ControlSummary =>
        CommandType == QuickControlCommandType.Task
            ? Function == QuickControlFunction.UnlockTemporarily
                ? $"{GetDisplayName(Function)} ({UnlockDurationSeconds} s)"
                : GetDisplayName(Function)
            : GetDisplayName(GameHostControl);

    /// <summary>
    /// Both flags give "Running and stopped", neither gives "Never", and one flag names the single
    /// state.
    /// </summary>
    public string AvailabilitySummary =>
        AvailableWhenGameRunning && AvailableWhenGameStopped ? "Running and stopped" :
        AvailableWhenGameRunning ? "Game running" :
        AvailableWhenGameStopped ? "Game stopped" :
        "Never";

    public void SetTargets(IEnumerable<LogicComponentModel> targets)
    {
        // A null sequence becomes an empty list. The filtered targets are then refreshed, and an
        // existing picker is asked to rebuild its candidates.
        _allTargets = targets?.ToArray() ?? [];
        RefreshAvailableTargets();
        _targetPicker?.RebuildCandidates();
    }

    public void SetHints(IEnumerable<HintModel> hints)
    {
        // Hints are listed sorted by name, and a selected hint missing from the new list is
        // dropped.
        _allHints = hints?.ToArray() ?? [];
        AvailableHints.Clear();
        foreach (var hint in _allHints.OrderBy(hint => hint.Name))
            AvailableHints.Add(hint);

        if (SpecificHint != null && !AvailableHints.Contains(SpecificHint))
            SpecificHint = null;
    }

    private void RefreshAvailableTargets()
    {
        // Translates the chosen target type into the presentation type used to filter. Any other
        // target type maps to Undefined.
        var presentationType = TargetType switch
        {
            QuickControlTargetType.Lock => PresentationType.Lock,
            QuickControlTargetType.Switch => PresentationType.Switch,
            QuickControlTargetType.Operation => PresentationType.Operation,
            QuickControlTargetType.Button => PresentationType.Button,
            QuickControlTargetType.LED => PresentationType.Light,
            QuickControlTargetType.Display => PresentationType.Display7,
            _ => PresentationType.None,
        };

        AvailableTargets.Clear();
        foreach (var target in _allTargets.Where(target => target.PresentationType == presentationType).OrderBy(target => target.Name))
            AvailableTargets.Add(target);

        // A target that no longer appears in the filtered list is cleared, and that clear also
        // rebuilds the function list.
        if (Target != null && !AvailableTargets.Contains(Target))
            Target = null;
    }

    private void UpdateAvailableFunctions()
    {
        AvailableFunctions.Clear();
        // Buttons whose LockType is Virtual get no Unlock function, and Mechanical locks no timed
        // unlock (the core relocks only the others). With no target the list stays empty.
        QuickControlFunction[] functions = Target?.PresentationType switch
        {
            PresentationType.Lock when Target.LockType != LockType.Mechanical =>
                [QuickControlFunction.Lock, QuickControlFunction.Unlock, QuickControlFunction.UnlockTemporarily, QuickControlFunction.Toggle],
            PresentationType.Lock =>
                [QuickControlFunction.Lock, QuickControlFunction.Unlock, QuickControlFunction.Toggle],
            PresentationType.Switch =>
                [QuickControlFunction.On, QuickControlFunction.Off, QuickControlFunction.Toggle],
            PresentationType.Operation =>
                [QuickControlFunction.LaunchOperation, QuickControlFunction.CancelOperation],
            PresentationType.Button when Target.LockType != LockType.Virtual =>
                [QuickControlFunction.Activate, QuickControlFunction.Toggle, QuickControlFunction.Unlock, QuickControlFunction.Lock],
            PresentationType.Button =>
                [QuickControlFunction.Activate, QuickControlFunction.Toggle, QuickControlFunction.Lock],
            PresentationType.Light =>
                [QuickControlFunction.On, QuickControlFunction.Off, QuickControlFunction.Lock],
            PresentationType.Display7 =>
                [QuickControlFunction.SetDigits, QuickControlFunction.Clear],
            _ => Array.Empty<QuickControlFunction>(),
        };

        foreach (var function in functions)
            AvailableFunctions.Add(function);

        // Keeps Function inside the list: an unsupported function becomes the first entry, or the
        // enum's default value when the list is empty.
        if (!AvailableFunctions.Contains(Function))
            Function = AvailableFunctions.FirstOrDefault();
    }

    private void UpdateAvailableGameHostControls()
    {
        AvailableGameHostControls.Clear();
        // The fixed list of controls offered for each category. An unknown category gives an empty
        // list.
        GameHostControl[] controls = GameHostCategory switch
        {
            GameHostControlCategory.General => new[]
            {
                GameHostControl.StartGame,
                GameHostControl.ResetGame,
                GameHostControl.AddTime,
                GameHostControl.SubtractTime,
                GameHostControl.ToggleProgressOverride,
                GameHostControl.SelectNextLanguage,
                GameHostControl.ConfirmDialog,
                GameHostControl.CancelDialog,
            },
            GameHostControlCategory.Hints => new[]
            {
                GameHostControl.OpenRoomHintList,
                GameHostControl.OpenPuzzleHintList,
                GameHostControl.CloseHintList,
                GameHostControl.SelectNextHint,
                GameHostControl.SelectPreviousHint,
                GameHostControl.ShowSelectedHint,
                GameHostControl.ShowSpecificHint,
                GameHostControl.RepeatLastHint,
                GameHostControl.HideActiveHint,
                GameHostControl.FocusCustomHintInput,
            },
            GameHostControlCategory.ActiveTasks => new[]
            {
                GameHostControl.SelectNextActiveTask,
                GameHostControl.SelectPreviousActiveTask,
                GameHostControl.CompleteSelectedActiveTask,
            },
            GameHostControlCategory.Recording => new[]
            {
                GameHostControl.StartRecording,
                GameHostControl.ConfigureNextRecording,
                GameHostControl.StopRecording,
                GameHostControl.PlayRecording,
                GameHostControl.ConfigureRecordingPlayback,
                GameHostControl.StopRecordingPlayback,
                GameHostControl.ToggleRecordingPlayback,
                GameHostControl.StopAllPlayback,
            },
            GameHostControlCategory.SpecialFunctions => new[]
            {
                GameHostControl.ShowPrompt,
                GameHostControl.HidePrompt,
                GameHostControl.StartBossHint,
                GameHostControl.EndBossHint,
                GameHostControl.ShowSelectedHint,
                GameHostControl.HideActiveHint,
                GameHostControl.ShowSpecificHint,
                GameHostControl.StartMusicFadeIn,
                GameHostControl.FadeDownAmbience,
                GameHostControl.EndMusicFadeOut,
            },
            GameHostControlCategory.Microphone => new[]
            {
                GameHostControl.StartMicrophone,
                GameHostControl.PartyMicrophoneEnable,
                GameHostControl.PartyMicrophoneDisable,
                GameHostControl.CancelMicrophone,
                GameHostControl.MicrophoneClearDestination,
                GameHostControl.HoldSelectedMicrophoneRouting,
                GameHostControl.MicrophoneRouteToDestination,
                GameHostControl.StartMicrophoneToSelectedPaInterface,
                GameHostControl.Microphone,
                GameHostControl.StopMicrophoneToSelectedPaInterface,
            },
            GameHostControlCategory.World => new[]
            {
                GameHostControl.EnableMobileLink,
                GameHostControl.DisableMobileLink,
                GameHostControl.MobileLinkSendToGame,
            },
            _ => Array.Empty<GameHostControl>(),
        };

        foreach (var control in controls)
            AvailableGameHostControls.Add(control);

        // A control outside the new list becomes the first control of the category, or the enum's
        // default when the list is empty, and that setter then runs its own resets.
        if (!AvailableGameHostControls.Contains(GameHostControl))
            GameHostControl = AvailableGameHostControls.FirstOrDefault();
    }

    /// <summary>
    /// Maps a control back to its category with the same groupings as the lists above (the general,
    /// hint and active-task controls by their number ranges). Any control matching no group, None
    /// included, falls back to Recording.
    /// </summary>
    public static GameHostControlCategory GetCategory(GameHostControl control) =>
        control is >= GameHostControl.StartGame and <= GameHostControl.CancelDialog
            ? GameHostControlCategory.General
            : control is >= GameHostControl.OpenRoomHintList and <= GameHostControl.FocusCustomHintInput
            ? GameHostControlCategory.Hints
            : control is >= GameHostControl.SelectNextActiveTask and <= GameHostControl.CompleteSelectedActiveTask
            ? GameHostControlCategory.ActiveTasks
            : control is GameHostControl.StartRecording or
            GameHostControl.ConfigureNextRecording or
            GameHostControl.StopRecording or
            GameHostControl.PlayRecording or
            GameHostControl.ConfigureRecordingPlayback or
            GameHostControl.StopRecordingPlayback or
            GameHostControl.ToggleRecordingPlayback or
            GameHostControl.StopAllPlayback
            ? GameHostControlCategory.Recording
            : control is GameHostControl.EnableMobileLink or
                GameHostControl.DisableMobileLink or
                GameHostControl.MobileLinkSendToGame
            ? GameHostControlCategory.World
            : control is GameHostControl.ShowPrompt or
                GameHostControl.HidePrompt or
                GameHostControl.StartBossHint or
                GameHostControl.EndBossHint or
                GameHostControl.ShowSelectedHint or
                GameHostControl.HideActiveHint or
                GameHostControl.ShowSpecificHint or
                GameHostControl.StartMusicFadeIn or
                GameHostControl.FadeDownAmbience or
                GameHostControl.EndMusicFadeOut
            ? GameHostControlCategory.SpecialFunctions
            : control is GameHostControl.StartMicrophone or
                GameHostControl.PartyMicrophoneEnable or
                GameHostControl.PartyMicrophoneDisable or
                GameHostControl.CancelMicrophone or
                GameHostControl.MicrophoneClearDestination or
                GameHostControl.HoldSelectedMicrophoneRouting or
                GameHostControl.MicrophoneRouteToDestination or
                GameHostControl.StartMicrophoneToSelectedPaInterface or
                GameHostControl.Microphone or
                GameHostControl.StopMicrophoneToSelectedPaInterface
            ? GameHostControlCategory.Microphone
            : GameHostControlCategory.Recording;

    private static string GetDisplayName(Enum value)
    {
        var text = NameHelper.GetEnumName(value);
        // When NameHelper returns the plain enum name, a space is put before each capital that
        // follows a lowercase letter or digit, so "StartRecording" becomes "Start Recording" and
        // "LED" stays whole. Any other text from NameHelper is used unchanged.
        return text == value.ToString()
            ? Regex.Replace(text, "(?<=[a-z0-9])(?=[A-Z])", " ")
            : text;
    }

    private void Conditions_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Handlers move with the items: removed conditions are detached and added ones attached,
        // so edits to any listed condition refresh the trigger text.
        if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
        {
            foreach (var condition in _watchedConditions)
                condition.PropertyChanged -= Condition_PropertyChanged;
            _watchedConditions.Clear();
            foreach (var condition in Conditions)
            {
                condition.PropertyChanged += Condition_PropertyChanged;
                _watchedConditions.Add(condition);
            }
        }

        if (e.OldItems != null)
            foreach (ConditionModel condition in e.OldItems)
            {
                condition.PropertyChanged -= Condition_PropertyChanged;
                _watchedConditions.Remove(condition);
            }

        if (e.NewItems != null)
            foreach (ConditionModel condition in e.NewItems)
            {
                condition.PropertyChanged += Condition_PropertyChanged;
                _watchedConditions.Add(condition);
            }

        NotifyPropertyChanged(nameof(TriggerSummary));
    }

    private void Condition_PropertyChanged(object sender, PropertyChangedEventArgs e) =>
        NotifyPropertyChanged(nameof(TriggerSummary));

    private void Target_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // A rename only changes the shown text. A lock type change can add or remove Unlock, so
        // the function list is rebuilt and Function may be reset.
        if (e.PropertyName == nameof(LogicComponentModel.Name))
        {
            NotifyPropertyChanged(nameof(TargetName));
            NotifyPropertyChanged(nameof(CommandSummary));
        }
        else if (e.PropertyName == nameof(LogicComponentModel.LockType))
        {
            UpdateAvailableFunctions();
        }
    }

    private void SpecificHint_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(HintModel.Name))
            NotifyPropertyChanged(nameof(CommandSummary));
    }

    /// <summary>
    /// True only when every bit of the given flag is set.
    /// </summary>
    private bool HasModifier(QuickControlKeyModifiers modifier) => (Modifiers & modifier) == modifier;

    /// <summary>
    /// Goes through the Modifiers setter, so all modifier and summary notifications fire. For
    /// example, Control with Shift enabled becomes Control|Shift.
    /// </summary>
    private void SetModifier(QuickControlKeyModifiers modifier, bool enabled) =>
        Modifiers = enabled ? Modifiers | modifier : Modifiers & ~modifier;

    /// <summary>
    /// The property name is filled in by the compiler from the calling member. The false result on
    /// an equal value lets setters skip their dependent resets and notifications.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        NotifyPropertyChanged(propertyName);
        return true;
    }

    private void NotifyPropertyChanged([CallerMemberName] string propertyName = "") =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
