/*
 * Holds the editable settings of one quick control in the designer. These cover how it is
 * triggered (a keyboard shortcut with modifier flags, or a set of conditions), what it runs (a
 * function on a logic component, or a game host control from a category, optionally with a hint),
 * and when it is available. Setters go through SetField and then cascade: changing the command
 * type clears the other branch, changing the target type clears Target and refilters
 * AvailableTargets, changing Target refills AvailableFunctions, and changing the category refills
 * AvailableGameHostControls. SetTargets and SetHints must supply the full lists first; until then
 * every lookup and filtered list is empty. The summary strings are computed on each read and
 * re-announced whenever any of their inputs changes, including renames on the watched target, hint
 * and conditions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.ViewModels;

namespace Calvavio.ErcDesigner.DataModels
{
    public class QuickControlModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Subscribes to Conditions before any item is added, so every condition added later is
        /// watched and feeds TriggerSummary.
        /// </summary>
        public QuickControlModel(string id)
        {
            Id = id;
            Conditions.CollectionChanged += Conditions_CollectionChanged;
        }

        public string Id { get; }

        /// <summary>
        /// Starts as null despite the non-nullable type, and stays null until Name is assigned.
        /// </summary>
        private string _name = null!;
        public string Name
        {
            get => _name;
            set => SetField(ref _name, value);
        }

        private bool _availableWhenGameRunning = true;
        public bool AvailableWhenGameRunning
        {
            get => _availableWhenGameRunning;
            set
            {
                // AvailabilitySummary is announced only when SetField reports a real change, so
                // assigning the same value raises no events.
                if (SetField(ref _availableWhenGameRunning, value))
                    NotifyPropertyChanged(nameof(AvailabilitySummary));
            }
        }

        private bool _availableWhenGameStopped = true;
        public bool AvailableWhenGameStopped
        {
            get => _availableWhenGameStopped;
            set
            {
                if (SetField(ref _availableWhenGameStopped, value))
                    NotifyPropertyChanged(nameof(AvailabilitySummary));
            }
        }

        private QuickControlTriggerType _triggerType = QuickControlTriggerType.KeyboardShortcut;
        public QuickControlTriggerType TriggerType
        {
            get => _triggerType;
            set
            {
                if (SetField(ref _triggerType, value))
                    NotifyPropertyChanged(nameof(TriggerSummary));
            }
        }

        private string _key = null!;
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
        /// A flag set: the four Use*Modifier properties read and write single bits of it, so any
        /// change here announces all four along with TriggerSummary.
        /// </summary>
        private QuickControlKeyModifiers _modifiers;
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

        /// <summary>
        /// Writing goes through SetModifier, which assigns Modifiers as a whole, so the
        /// notifications come from the Modifiers setter and not from here.
        /// </summary>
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

        private QuickControlCommandType _commandType = QuickControlCommandType.ObjectControl;
        public QuickControlCommandType CommandType
        {
            get => _commandType;
            set
            {
                // If the value is unchanged, nothing is cleared and no summaries are announced.
                if (!SetField(ref _commandType, value))
                    return;

                if (value == QuickControlCommandType.ObjectControl)
                {
                    // Switching to object control drops the game host settings. Setting
                    // GameHostControl to None also clears SpecificHint through its own setter, so
                    // the next line only covers the case where the control was already None.
                    GameHostControl = GameHostControl.None;
                    SpecificHint = null;
                }
                else
                {
                    // Switching away from object control sets TargetType to None, which clears
                    // Target when TargetType actually changes. Function is then reset explicitly,
                    // and the control list is refilled for the current GameHostCategory, which
                    // selects its first control.
                    TargetType = QuickControlTargetType.None;
                    Function = QuickControlFunction.None;
                    UpdateAvailableGameHostControls();
                }
                NotifyPropertyChanged(nameof(CommandSummary));
                NotifyPropertyChanged(nameof(CommandCategorySummary));
                NotifyPropertyChanged(nameof(ControlSummary));
                NotifyPropertyChanged(nameof(SelectSpecificHint));
            }
        }

        private QuickControlTargetType _targetType = QuickControlTargetType.None;
        public QuickControlTargetType TargetType
        {
            get => _targetType;
            set
            {
                if (!SetField(ref _targetType, value))
                    return;

                // Target is cleared before the refilter, so RefreshAvailableTargets starts with no
                // target and the new type's list is shown without a stale selection.
                Target = null;
                RefreshAvailableTargets();
                NotifyPropertyChanged(nameof(CommandCategorySummary));
            }
        }

        /// <summary>
        /// Picker over every object the quick control can target. Built lazily on
        /// first access.
        /// </summary>
        private ObjectPickerViewModel? _targetPicker;
        public ObjectPickerViewModel TargetPicker
        {
            get
            {
                if (_targetPicker != null)
                    return _targetPicker;

                // Candidates come from the PickerTargets iterator over _allTargets, and the
                // current Target is passed as the initial selection.
                _targetPicker = new ObjectPickerViewModel(PickerTargets(),
                    RoomDirector.Instance.RoomOverviewViewModel, new ObjectPickerState(), Target, true);
                _targetPicker.PropertyChanged += (_, e) =>
                {
                    // Only a change of the selected object matters here. It is ignored while
                    // _applyingPickedTarget is set, so this model's own writes back to the picker
                    // do not loop.
                    if (e.PropertyName != nameof(ObjectPickerViewModel.SelectedObject) || _applyingPickedTarget)
                        return;

                    // Sync TargetType with the picked object so a later Target=null
                    // (e.g. switching Device -> Lock) can re-scope to the right kind.
                    _applyingPickedTarget = true;
                    // The flag is raised first because the TargetType setter below sets Target to
                    // null. Without the flag, that null would be pushed back into the picker's
                    // SelectedObject and wipe the user's pick.
                    try
                    {
                        if (_targetPicker.SelectedObject is LogicComponentModel picked)
                        {
                            // TargetType is set before Target because its setter clears Target.
                            // Device maps to Device, Lock maps to Lock, and any other presentation
                            // type (such as CustomLogic) maps to Custom.
                            TargetType = picked.PresentationType switch
                            {
                                PresentationType.Device => QuickControlTargetType.Device,
                                PresentationType.Lock => QuickControlTargetType.Lock,
                                _ => QuickControlTargetType.Custom
                            };
                            Target = picked;
                        }
                        else
                        {
                            // A null selection, or one that is not a LogicComponentModel, clears
                            // the target.
                            Target = null;
                        }
                    }
                    finally
                    {
                        // The finally block resets the flag even if one of the setters throws, so
                        // later picker selections are not silently ignored.
                        _applyingPickedTarget = false;
                    }
                };

                return _targetPicker;
            }
        }

        /// <summary>Every room object the quick control can reference: logic components
        /// that are devices, locks or custom logic.</summary>
        private System.Collections.Generic.IEnumerable<ObjectModel> PickerTargets()
        {
            // The filter runs each time the sequence is enumerated, so it reflects whatever array
            // SetTargets last stored. Only Device, Lock and CustomLogic components are offered.
            foreach (LogicComponentModel target in _allTargets)
            {
                if (target.PresentationType is PresentationType.Device or PresentationType.Lock or PresentationType.CustomLogic)
                    yield return target;
            }
        }

        private LogicComponentModel? _target;
        public LogicComponentModel? Target
        {
            get => _target;
            set
            {
                // Unsubscribes from the old target before comparing, so there is exactly one
                // handler on the current target.
                if (_target != null)
                    _target.PropertyChanged -= Target_PropertyChanged;

                // When the same target is assigned again, the handler removed above is restored.
                // Otherwise a repeated assignment would stop name and lock-type updates.
                if (!SetField(ref _target, value))
                {
                    if (_target != null)
                        _target.PropertyChanged += Target_PropertyChanged;
                    return;
                }

                if (_target != null)
                    _target.PropertyChanged += Target_PropertyChanged;

                // Keep a possibly-open palette picker in sync (unless the picker is
                // the source of this change).
                if (!_applyingPickedTarget && _targetPicker != null)
                    _targetPicker.SelectedObject = value;

                // Refills the function list for the new target's presentation and lock type, which
                // may change Function.
                UpdateAvailableFunctions();
                NotifyPropertyChanged(nameof(TargetId));
                NotifyPropertyChanged(nameof(TargetName));
                NotifyPropertyChanged(nameof(CommandSummary));
            }
        }

        public string? TargetId
        {
            get => Target?.Id;
            // Looks up the id in the full target list, not the filtered AvailableTargets. An
            // unknown or null id clears Target.
            set => Target = _allTargets.FirstOrDefault(target => target.Id == value);
        }

        public string? TargetName => Target?.Name;

        private QuickControlFunction _function = QuickControlFunction.None;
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

        private int _unlockDurationSeconds = 5;
        public int UnlockDurationSeconds
        {
            get => _unlockDurationSeconds;
            set
            {
                // Values below 1 are clamped: 0 or -3 are stored as 1. Notifications fire only if
                // the clamped value differs from the stored one.
                if (SetField(ref _unlockDurationSeconds, Math.Max(1, value)))
                {
                    NotifyPropertyChanged(nameof(CommandSummary));
                    NotifyPropertyChanged(nameof(ControlSummary));
                }
            }
        }

        private GameHostControlCategory _gameHostCategory = GameHostControlCategory.ContentManagement;
        public GameHostControlCategory GameHostCategory
        {
            get => _gameHostCategory;
            set
            {
                if (!SetField(ref _gameHostCategory, value))
                    return;

                // Refilling the list also replaces GameHostControl with the category's first
                // control when the current control is not in the new category.
                UpdateAvailableGameHostControls();
                NotifyPropertyChanged(nameof(CommandCategorySummary));
            }
        }

        private GameHostControl _gameHostControl = GameHostControl.None;
        public GameHostControl GameHostControl
        {
            get => _gameHostControl;
            set
            {
                if (!SetField(ref _gameHostControl, value))
                    return;

                // SpecificHint is kept only for ShowSpecificHintFromList; any other control clears
                // it.
                if (value != GameHostControl.ShowSpecificHintFromList)
                    SpecificHint = null;

                NotifyPropertyChanged(nameof(SelectSpecificHint));
                NotifyPropertyChanged(nameof(CommandSummary));
                NotifyPropertyChanged(nameof(ControlSummary));
            }
        }

        public bool SelectSpecificHint =>
            CommandType == QuickControlCommandType.GameClientControl
            && GameHostControl == GameHostControl.ShowSpecificHintFromList;

        private HintModel? _specificHint;
        public HintModel? SpecificHint
        {
            get => _specificHint;
            set
            {
                // Uses the same unsubscribe, compare and resubscribe pattern as Target, so a
                // repeated assignment keeps exactly one rename handler.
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

        public string? SpecificHintId
        {
            get => SpecificHint?.Id;
            // Resolved against the full hint list given to SetHints. An unknown or null id clears
            // the hint.
            set => SpecificHint = _allHints.FirstOrDefault(hint => hint.Id == value);
        }

        public ObservableCollection<ConditionModel> Conditions { get; } = new();
        public ObservableCollection<LogicComponentModel> AvailableTargets { get; } = new();
        public ObservableCollection<QuickControlFunction> AvailableFunctions { get; } = new();
        public ObservableCollection<GameHostControl> AvailableGameHostControls { get; } = new();
        public ObservableCollection<HintModel> AvailableHints { get; } = new();

        private CfgAttribute[] _commandAttributes = Array.Empty<CfgAttribute>();
        public CfgAttribute[] CommandAttributes
        {
            get => _commandAttributes;
            // Assigning null stores an empty array, so readers never see null.
            set => _commandAttributes = value ?? Array.Empty<CfgAttribute>();
        }

        public string TriggerSummary
        {
            get
            {
                // For condition triggers, the conditions are joined with " AND ", and ObjectId
                // stands in where Expression is null. Key and modifiers are ignored in this case.
                if (TriggerType == QuickControlTriggerType.ConditionChange)
                {
                    return Conditions.Count == 0
                        ? "No condition"
                        : string.Join(" AND ", Conditions.Select(condition => condition.Expression ?? condition.ObjectId));
                }

                // A blank key gives "No shortcut" even when modifiers are set.
                if (string.IsNullOrWhiteSpace(Key))
                    return "No shortcut";

                // Parts are built in a fixed order: Ctrl, Alt, Shift, Win, then the key. For
                // example, Control|Shift with key F5 gives "Ctrl+Shift+F5".
                var parts = new System.Collections.Generic.List<string>();
                if (UseControlModifier) parts.Add("Ctrl");
                if (UseAltModifier) parts.Add("Alt");
                if (UseShiftModifier) parts.Add("Shift");
                if (UseWindowsModifier) parts.Add("Win");
                parts.Add(Key);
                return string.Join("+", parts);
            }
        }

        public string CommandSummary
        {
            get
            {
                // For object control, both a target and a function other than None are needed.
                // With target "Door", Function Unlock and 5 seconds, the result is "Door: Unlock
                // (5 s)".
                if (CommandType == QuickControlCommandType.ObjectControl)
                {
                    return Target == null || Function == QuickControlFunction.None
                        ? "Not configured"
                        : $"{Target.Name}: {ControlSummary}";
                }

                // The hint control counts as configured only once a hint is chosen, which is what
                // makes the null-forgiving access below hold.
                if (GameHostControl == GameHostControl.None ||
                    GameHostControl == GameHostControl.ShowSpecificHintFromList && SpecificHint == null)
                {
                    return "Not configured";
                }

                return GameHostControl == GameHostControl.ShowSpecificHintFromList
                    ? $"{GetDisplayName(GameHostControl)}: {SpecificHint!.Name}"
                    : GetDisplayName(GameHostControl);
            }
        }

        public string CommandCategorySummary => CommandType == QuickControlCommandType.ObjectControl
            ? GetDisplayName(TargetType)
            : GetDisplayName(GameHostCategory);

        /// <summary>
        /// The duration is appended only for Unlock. Every other value shows just the spaced enum
        /// name.
        /// </summary>
        public string ControlSummary => CommandType == QuickControlCommandType.ObjectControl
            ? Function == QuickControlFunction.Unlock
                ? $"{GetDisplayName(Function)} ({UnlockDurationSeconds} s)"
                : GetDisplayName(Function)
            : GetDisplayName(GameHostControl);

        /// <summary>
        /// The two flags are read as a pair. Both false gives "Never".
        /// </summary>
        public string AvailabilitySummary => (AvailableWhenGameRunning, AvailableWhenGameStopped) switch
        {
            (true, true) => "Running and stopped",
            (true, false) => "Game running",
            (false, true) => "Game stopped",
            _ => "Never"
        };

        /// <summary>
        /// Copies the input into an array, with null treated as empty. Refiltering may clear Target
        /// if it is no longer among the current type's targets. An already-built picker is told to
        /// rebuild from the new list.
        /// </summary>
        public void SetTargets(System.Collections.Generic.IEnumerable<LogicComponentModel>? targets)
        {
            _allTargets = targets?.ToArray() ?? Array.Empty<LogicComponentModel>();
            RefreshAvailableTargets();
            _targetPicker?.RebuildCandidates();
        }

        public void SetHints(System.Collections.Generic.IEnumerable<HintModel>? hints)
        {
            // Hints are listed sorted by Name, and a selected hint that is not in the new list is
            // dropped.
            _allHints = hints?.ToArray() ?? Array.Empty<HintModel>();
            AvailableHints.Clear();
            foreach (HintModel hint in _allHints.OrderBy(hint => hint.Name))
                AvailableHints.Add(hint);

            if (SpecificHint != null && !AvailableHints.Contains(SpecificHint))
                SpecificHint = null;
        }

        private LogicComponentModel[] _allTargets = Array.Empty<LogicComponentModel>();
        private HintModel[] _allHints = Array.Empty<HintModel>();

        private void RefreshAvailableTargets()
        {
            // Maps TargetType to PresentationType. None, or any unmapped type, filters for
            // PresentationType.None.
            var type = TargetType switch
            {
                QuickControlTargetType.Device => PresentationType.Device,
                QuickControlTargetType.Lock => PresentationType.Lock,
                QuickControlTargetType.Custom => PresentationType.CustomLogic,
                _ => PresentationType.None
            };

            AvailableTargets.Clear();
            foreach (LogicComponentModel target in _allTargets
                         .Where(target => target.PresentationType == type)
                         .OrderBy(target => target.Name))
            {
                AvailableTargets.Add(target);
            }

            // Clears a Target that the new filter no longer contains, which in turn empties or
            // refills the functions.
            if (Target != null && !AvailableTargets.Contains(Target))
                Target = null;
        }

        /// <summary>Set while the palette picker pushes a change into this model, so the
        /// model does not write back to the picker it is reacting to.</summary>
        private bool _applyingPickedTarget;

        private void UpdateAvailableFunctions()
        {
            AvailableFunctions.Clear();

            // A device whose LockType is Open gets no Unlock option. Other devices get Toggle,
            // TurnOn, Unlock and TurnOff. Locks and custom logic have their own sets, and no
            // target gives an empty list.
            QuickControlFunction[] functions = Target?.PresentationType switch
            {
                PresentationType.Device when Target.LockType == LockType.Open => new[]
                {
                    QuickControlFunction.Toggle,
                    QuickControlFunction.TurnOn,
                    QuickControlFunction.TurnOff
                },
                PresentationType.Device => new[]
                {
                    QuickControlFunction.Toggle,
                    QuickControlFunction.TurnOn,
                    QuickControlFunction.Unlock,
                    QuickControlFunction.TurnOff
                },
                PresentationType.Lock => new[]
                {
                    QuickControlFunction.LockClose,
                    QuickControlFunction.LockOpen,
                    QuickControlFunction.TurnOff
                },
                PresentationType.CustomLogic => new[]
                {
                    QuickControlFunction.ResetMachine,
                    QuickControlFunction.StartMachine
                },
                _ => Array.Empty<QuickControlFunction>()
            };

            foreach (QuickControlFunction function in functions)
                AvailableFunctions.Add(function);

            // If the current Function is not offered, the first offered one is picked. With an
            // empty list, FirstOrDefault yields the enum's default value.
            if (!AvailableFunctions.Contains(Function))
                Function = AvailableFunctions.FirstOrDefault();
        }

        private void UpdateAvailableGameHostControls()
        {
            AvailableGameHostControls.Clear();

            // The grouping per category must match GetCategory, which maps in the opposite
            // direction.
            GameHostControl[] controls = GameHostCategory switch
            {
                GameHostControlCategory.ContentManagement => new[]
                {
                    GameHostControl.EnableNextRoom, GameHostControl.EnablePreviousRoom,
                    GameHostControl.EnableNextRoomClue, GameHostControl.EnablePreviousRoomClue,
                    GameHostControl.EnableNextScreenSupplement, GameHostControl.EnablePreviousScreenSupplement,
                    GameHostControl.ShowHintfile, GameHostControl.ShowLevelSequence
                },
                GameHostControlCategory.PanelsAndAudio => new[]
                {
                    GameHostControl.TogglePlayPause, GameHostControl.ToggleBackgroundFullscreen,
                    GameHostControl.ToggleBackgroundWideScreen, GameHostControl.InvertBackgroundColors,
                    GameHostControl.TogglePlayPauseBackgroundVideo, GameHostControl.TogglePanels,
                    GameHostControl.ShowSpecificHintFromList, GameHostControl.ToggleShowMediaPlayer,
                    GameHostControl.ToggleShowTimeTextTimeline, GameHostControl.ToggleShowTeleprompterArea
                },
                GameHostControlCategory.Hardware => new[]
                {
                    GameHostControl.TestScanners, GameHostControl.TestSmokeMachine,
                    GameHostControl.TestFaderLights
                },
                _ => Array.Empty<GameHostControl>()
            };

            foreach (GameHostControl control in controls)
                AvailableGameHostControls.Add(control);

            // Keeps GameHostControl inside the current category by falling back to the category's
            // first entry.
            if (!AvailableGameHostControls.Contains(GameHostControl))
                GameHostControl = AvailableGameHostControls.FirstOrDefault();
        }

        public static GameHostControlCategory GetCategory(GameHostControl control)
        {
            // Reverse of the lists in UpdateAvailableGameHostControls. Values not listed,
            // including None, fall back to ContentManagement.
            return control switch
            {
                GameHostControl.EnableNextRoom
                    or GameHostControl.EnablePreviousRoom
                    or GameHostControl.EnableNextRoomClue
                    or GameHostControl.EnablePreviousRoomClue
                    or GameHostControl.EnableNextScreenSupplement
                    or GameHostControl.EnablePreviousScreenSupplement
                    or GameHostControl.ShowHintfile
                    or GameHostControl.ShowLevelSequence => GameHostControlCategory.ContentManagement,
                GameHostControl.TogglePlayPause
                    or GameHostControl.ToggleBackgroundFullscreen
                    or GameHostControl.ToggleBackgroundWideScreen
                    or GameHostControl.InvertBackgroundColors
                    or GameHostControl.TogglePlayPauseBackgroundVideo
                    or GameHostControl.ShowSpecificHintFromList
                    or GameHostControl.TogglePanels
                    or GameHostControl.ToggleShowMediaPlayer
                    or GameHostControl.ToggleShowTimeTextTimeline
                    or GameHostControl.ToggleShowTeleprompterArea => GameHostControlCategory.PanelsAndAudio,
                GameHostControl.TestScanners
                    or GameHostControl.TestSmokeMachine
                    or GameHostControl.TestFaderLights => GameHostControlCategory.Hardware,
                _ => GameHostControlCategory.ContentManagement
            };
        }

        /// <summary>
        /// Inserts a space before each capital letter that follows a lowercase letter or a digit:
        /// "TurnOn" becomes "Turn On", and "ShowHintfile" becomes "Show Hintfile".
        /// </summary>
        private static string GetDisplayName(Enum value) => Regex.Replace(value.ToString(), "(?<=[a-z0-9])(?=[A-Z])", " ");

        /// <summary>
        /// ObservableCollection Reset events carry no OldItems, so this list records which
        /// conditions are subscribed so they can all be unhooked on Reset.
        /// </summary>
        private readonly List<ConditionModel> _observedConditions = new();

        private void Conditions_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                foreach (ConditionModel condition in _observedConditions)
                    condition.PropertyChanged -= Condition_PropertyChanged;
                _observedConditions.Clear();
            }
            // Replace and Move events carry both old and new items, so unsubscribing before
            // subscribing keeps one handler per condition.
            if (e.OldItems != null)
            {
                foreach (ConditionModel condition in e.OldItems.Cast<ConditionModel>())
                {
                    condition.PropertyChanged -= Condition_PropertyChanged;
                    _observedConditions.Remove(condition);
                }
            }
            if (e.NewItems != null)
            {
                foreach (ConditionModel condition in e.NewItems.Cast<ConditionModel>())
                {
                    condition.PropertyChanged += Condition_PropertyChanged;
                    _observedConditions.Add(condition);
                }
            }
            NotifyPropertyChanged(nameof(TriggerSummary));
        }

        /// <summary>
        /// Any property change on a condition re-announces TriggerSummary, since it reads
        /// Expression and ObjectId.
        /// </summary>
        private void Condition_PropertyChanged(object? sender, PropertyChangedEventArgs e) => NotifyPropertyChanged(nameof(TriggerSummary));

        private void Target_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // A rename of the target changes both TargetName and the command text.
            if (e.PropertyName == nameof(ObjectModel.Name))
            {
                NotifyPropertyChanged(nameof(TargetName));
                NotifyPropertyChanged(nameof(CommandSummary));
            }
            else if (e.PropertyName == nameof(LogicComponentModel.LockType))
            {
                // A lock-type change can alter the offered functions. For example, a device
                // switching to Open loses Unlock, so a Function of Unlock falls back to Toggle.
                UpdateAvailableFunctions();
            }
        }

        private void SpecificHint_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(HintModel.Name))
                NotifyPropertyChanged(nameof(CommandSummary));
        }

        /// <summary>
        /// True only when every bit of the given modifier is set.
        /// </summary>
        private bool HasModifier(QuickControlKeyModifiers modifier) => (Modifiers & modifier) == modifier;

        private void SetModifier(QuickControlKeyModifiers modifier, bool enabled)
        {
            // Sets the bit with OR and clears it with AND NOT, leaving the other bits unchanged.
            Modifiers = enabled
                ? Modifiers | modifier
                : Modifiers & ~modifier;
        }

        private bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = "")
        {
            // Equal values return false without an event. Callers use the result to decide whether
            // to raise their follow-up notifications.
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            field = value;
            // CallerMemberName makes the event name the calling property's name.
            NotifyPropertyChanged(propertyName);
            return true;
        }

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "") =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
