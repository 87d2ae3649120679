/*
 * Holds the editable settings of one room for a designer screen and moves them between the room
 * model and the bound UI. SetRoom copies values out of the room's resource and logic configuration
 * and drops stored ids that no longer match an existing input, light switch or actuator. SaveRoom
 * writes the values back and leaves out emergency sections that hold only defaults. Between those
 * two calls every setter raises PropertyChanged. The rename and lookup helpers let other editors
 * keep the ids used by the emergency settings in step. A change that would leave an emergency
 * switch on first asks the caller's confirm callback, and can then make that switch visible in
 * Game Host while the game is stopped and while it runs.
 */
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Calvavio.ErcDesigner.ViewModels
{
    /// <summary>
    /// Every public property change raises PropertyChanged with the property's name, so WPF
    /// bindings refresh.
    /// </summary>
    public class RoomSettingsViewModel : INotifyPropertyChanged
    {
        private string _roomName;
        /// <summary>
        /// Player-count bounds are kept as text so that an empty or non-numeric entry can be held
        /// and reported by TeamCountRangeError instead of being rejected. Empty text means no bound
        /// is set.
        /// </summary>
        private string _teamCountMinimum = "";
        private string _teamCountMaximum = "";
        private bool _requestTeamCount = false;
        private bool _requestTeamInfo = false;
        private bool _forceGameSettings = false;
        /// <summary>
        /// Created in the constructor with a reference back to this instance. Its own changes are
        /// raised again as a change of this property.
        /// </summary>
        public DesignerRunSettingsViewModel DesignerRunSettings { get; }
        private ProjectType _projectType;
        private string _mqttHost;
        private int _mqttPort;
        /// <summary>
        /// These visibility and override objects are replaced, never edited in place, by
        /// ShowEmergencySwitchInBothStates, and SetRoom swaps in copies. Their private setters
        /// raise no notification, so the code that assigns them notifies by hand.
        /// </summary>
        public CfgOverrideLightSwitches OverrideLightSwitches { get; private set; } = new CfgOverrideLightSwitches();
        public CfgEmergencyGameHostVisibility EmergencyLightSwitchVisibility { get; private set; } = new CfgEmergencyGameHostVisibility();

        public CfgEmergencyGameHostVisibility EmergencyLockOverrideVisibility { get; private set; } = new CfgEmergencyGameHostVisibility();

        public CfgEmergencyGameHostVisibility AudioMuteOverrideVisibility { get; private set; } = new CfgEmergencyGameHostVisibility();
        /// <summary>
        /// A default-constructed value. SaveEmergencySettings compares the edited overrides with it
        /// by value and stores null when they match.
        /// </summary>
        private static readonly CfgOverrideLightSwitches DefaultOverrideLightSwitches = new();
        /// <summary>
        /// The backing arrays start empty and are never null, because the setters pass every value
        /// through NormalizeIds.
        /// </summary>
        private string[] _emergencyLightOutputs = [];
        private string[] _emergencyUnlockLocks = [];
        private string[] _audioMuteExcludedPlayers = [];
        /// <summary>
        /// Both button groups start as the Switch type. A group is swapped for a new record on
        /// every change, so bindings see a new instance.
        /// </summary>
        public CfgEmergencyButtons RoomEmergencyButtons { get; private set; } = new() { ButtonType = EmergencyButtonType.Latching };
        public CfgEmergencyButtons HostEmergencyButtons { get; private set; } = new() { ButtonType = EmergencyButtonType.Latching };
        /// <summary>
        /// Each setter normalizes before storing and then notifies. Assigning null stores an empty
        /// array, and ids that differ only in case collapse into one.
        /// </summary>
        public string[] EmergencyLightOutputs { get => _emergencyLightOutputs; internal set { _emergencyLightOutputs = NormalizeIds(value); NotifyPropertyChanged(nameof(EmergencyLightOutputs)); } }
        public string[] EmergencyUnlockLocks { get => _emergencyUnlockLocks; internal set { _emergencyUnlockLocks = NormalizeIds(value); NotifyPropertyChanged(nameof(EmergencyUnlockLocks)); } }
        public string[] AudioMuteExcludedPlayers { get => _audioMuteExcludedPlayers; internal set { _audioMuteExcludedPlayers = NormalizeIds(value); NotifyPropertyChanged(nameof(AudioMuteExcludedPlayers)); } }

        /// <summary>
        /// Renames an id case-insensitively and reassigns only when oldId is present, so an absent
        /// id causes no notification. The reassignment goes through the setter, which normalizes
        /// again. For example, ["A","b"] renaming "B" to "A" gives ["A","A"], which becomes ["A"];
        /// a blank newId removes the entry.
        /// </summary>
        internal void UpdateAudioMuteExcludedPlayerReference(string oldId, string newId)
        {
            if (AudioMuteExcludedPlayers.Contains(oldId, StringComparer.OrdinalIgnoreCase))
                AudioMuteExcludedPlayers = AudioMuteExcludedPlayers.Select(id => string.Equals(id, oldId, StringComparison.OrdinalIgnoreCase) ? newId : id).ToArray();
        }

        /// <summary>
        /// Turns null into an empty array, drops blank ids and keeps the first spelling of each
        /// case-insensitive duplicate. Ids are not trimmed. For example, ["L1"," ","l1","L2"]
        /// becomes ["L1","L2"].
        /// </summary>
        private static string[] NormalizeIds(string[] ids) => (ids ?? []).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        /// <summary>
        /// Renames an id in the emergency light outputs in the same way. Nothing is assigned and no
        /// notification is raised when oldId is absent.
        /// </summary>
        internal void UpdateEmergencyOutputReferences(string oldId, string newId)
        {
            if (EmergencyLightOutputs.Contains(oldId, StringComparer.OrdinalIgnoreCase))
                EmergencyLightOutputs = EmergencyLightOutputs.Select(id => string.Equals(id, oldId, StringComparison.OrdinalIgnoreCase) ? newId : id).ToArray();
        }
        /// <summary>
        /// Renames an id in the emergency unlock lock list in the same way.
        /// </summary>
        internal void UpdateEmergencyLockReference(string oldId, string newId)
        {
            if (EmergencyUnlockLocks.Contains(oldId, StringComparer.OrdinalIgnoreCase))
                EmergencyUnlockLocks = EmergencyUnlockLocks.Select(id => string.Equals(id, oldId, StringComparison.OrdinalIgnoreCase) ? newId : id).ToArray();
        }
        /// <summary>
        /// Adds a label to references when the emergency light outputs use this id, and returns
        /// true only if a label was added. The list may already hold entries from other checks, so
        /// the method compares counts rather than testing for an empty list.
        /// </summary>
        internal bool ContainsEmergencyOutput(string id, List<string> references)
        {
            int count = references.Count;
            if (EmergencyLightOutputs.Contains(id, StringComparer.OrdinalIgnoreCase)) references.Add("Emergency Lights Switch");
            return references.Count > count;
        }
        /// <summary>
        /// Replaces the chosen group with a copy whose InputIds are normalized, so the existing
        /// group object is never changed, and then notifies under that group's property name.
        /// </summary>
        internal void SetEmergencyButtonInputs(bool forHost, string[] ids)
        {
            if (forHost)
            {
                HostEmergencyButtons = HostEmergencyButtons with { InputIds = NormalizeIds(ids) };
                NotifyPropertyChanged(nameof(HostEmergencyButtons));
            }
            else
            {
                RoomEmergencyButtons = RoomEmergencyButtons with { InputIds = NormalizeIds(ids) };
                NotifyPropertyChanged(nameof(RoomEmergencyButtons));
            }
        }

        /// <summary>
        /// Checks the room group and the host group separately, so an input used by both is renamed
        /// in each. The change goes through SetEmergencyButtonInputs, so the list is normalized
        /// again.
        /// </summary>
        internal void UpdateEmergencyInputReferences(string oldId, string newId)
        {
            if (RoomEmergencyButtons.InputIds.Contains(oldId, StringComparer.OrdinalIgnoreCase))
                SetEmergencyButtonInputs(false, RoomEmergencyButtons.InputIds.Select(id => string.Equals(id, oldId, StringComparison.OrdinalIgnoreCase) ? newId : id).ToArray());
            if (HostEmergencyButtons.InputIds.Contains(oldId, StringComparer.OrdinalIgnoreCase))
                SetEmergencyButtonInputs(true, HostEmergencyButtons.InputIds.Select(id => string.Equals(id, oldId, StringComparison.OrdinalIgnoreCase) ? newId : id).ToArray());
        }

        /// <summary>
        /// One id can add both labels when the room group and the host group both use it.
        /// </summary>
        internal bool ContainsEmergencyInput(string id, List<string> references)
        {
            int count = references.Count;
            if (RoomEmergencyButtons.InputIds.Contains(id, StringComparer.OrdinalIgnoreCase)) references.Add("Emergency Buttons in Room");
            if (HostEmergencyButtons.InputIds.Contains(id, StringComparer.OrdinalIgnoreCase)) references.Add("Emergency Buttons for Host");
            return references.Count > count;
        }

        /// <summary>
        /// Returns null for a group that holds only defaults, meaning the Switch type, no inputs,
        /// every action NoChange and no message, so nothing is stored for it.
        /// </summary>
        private static CfgEmergencyButtons SaveEmergencyButtons(CfgEmergencyButtons buttons)
        {
            // A blank message becomes null. Line breaks become spaces and the ends are trimmed, so
            // "Help\r\nnow " becomes "Help now".
            string? alarmMessage = string.IsNullOrWhiteSpace(buttons.AlarmMessage) ? null : buttons.AlarmMessage.ReplaceLineEndings(" ").Trim();
            bool hasValues = buttons.ButtonType == EmergencyButtonType.Momentary || buttons.InputIds.Length > 0 || buttons.LockOverride != EmergencySwitchAction.LeaveUnchanged || buttons.AudioMuteOverride != EmergencySwitchAction.LeaveUnchanged || buttons.EmergencyLights != EmergencySwitchAction.LeaveUnchanged || buttons.WorkLights != EmergencySwitchAction.LeaveUnchanged;
            // A group that is kept is saved as a copy with its own InputIds array and the cleaned
            // message.
            return hasValues || alarmMessage != null ? buttons with { InputIds = [.. buttons.InputIds], AlarmMessage = alarmMessage } : null;
        }
        /// <summary>
        /// Reads the action set for one switch. Any target other than Lock, AudioMute or
        /// EmergencyLights is treated as the work light.
        /// </summary>
        internal static EmergencySwitchAction GetEmergencyResponse(CfgEmergencyButtons buttons, EmergencySwitch target) => target switch
        {
            EmergencySwitch.Lock => buttons.LockOverride,
            EmergencySwitch.AudioMute => buttons.AudioMuteOverride,
            EmergencySwitch.EmergencyLights => buttons.EmergencyLights,
            _ => buttons.WorkLights
        };
        /// <summary>
        /// Applies an action to one switch of a button group. It returns false, changing nothing,
        /// when the user declines the prompt.
        /// </summary>
        internal bool TrySetEmergencyResponse(CfgEmergencyButtons buttons, EmergencySwitch target, EmergencySwitchAction action, Func<string, bool> confirm)
        {
            // Only HoldOnUntilManuallyCleared needs a prompt, and only when the switch is not
            // already shown both while the game is stopped and while it runs. A declined prompt
            // returns before anything is written.
            if (action == EmergencySwitchAction.TurnOnUntilCleared && !IsEmergencySwitchAlwaysVisible(target))
            {
                string switchName = EmergencySwitchName(target);
                if (!confirm($"{switchName} will stay on until it is manually switched off. Enable visibility in Game Host and Prepper while the game is stopped and running?"))
                    return false;
                ShowEmergencySwitchInBothStates(target);
            }
            // Writes into the passed object in place and raises no notification of its own. A
            // target not listed here leaves the object unchanged but still returns true.
            switch (target)
            {
                case EmergencySwitch.Lock:
                    buttons.LockOverride = action;
                    break;
                case EmergencySwitch.AudioMute:
                    buttons.AudioMuteOverride = action;
                    break;
                case EmergencySwitch.EmergencyLights:
                    buttons.EmergencyLights = action;
                    break;
                case EmergencySwitch.WorkLight:
                    buttons.WorkLights = action;
                    break;
            }
            return true;
        }
        /// <summary>
        /// Changes a group's button type. Switching to Momentary can first require the user to
        /// confirm, and declining returns false with nothing changed.
        /// </summary>
        internal bool TrySetEmergencyButtonType(CfgEmergencyButtons buttons, EmergencyButtonType type, Func<string, bool> confirm)
        {
            // The same type means there is nothing to confirm or replace.
            if (type == buttons.ButtonType)
                return true;
            if (type == EmergencyButtonType.Momentary)
            {
                // Collects the switches set to HoldOnUntilReleased. LatchingResponses offers that
                // action and MomentaryResponses does not.
                EmergencySwitch[] switchesToChange = [.. Enum.GetValues<EmergencySwitch>().Where(target => GetEmergencyResponse(buttons, target) == EmergencySwitchAction.TurnOn)];
                if (switchesToChange.Length > 0)
                {
                    string switches = string.Join(", ", switchesToChange.Select(EmergencySwitchName));
                    string message = $"With momentary buttons, these switches will stay on until manually switched off: {switches}.";
                    // The prompt appears even when every affected switch is already visible; the
                    // visibility question is added only for hidden ones. For example, if Lock and
                    // WorkLight both hold until released and only Lock is visible in both states,
                    // the message names both switches and asks to show the work light.
                    EmergencySwitch[] hiddenSwitches = [.. switchesToChange.Where(target => !IsEmergencySwitchAlwaysVisible(target))];
                    if (hiddenSwitches.Length > 0)
                        message += " Enable their visibility in Game Host and Prepper while the game is stopped and running?";
                    if (!confirm(message)) return false;
                    // Visibility changes happen only after the user confirms, and before the type
                    // is replaced.
                    foreach (EmergencySwitch target in hiddenSwitches)
                        ShowEmergencySwitchInBothStates(target);
                }
            }
            // Identity, not record value equality, decides which property holds the group, because
            // the two groups can be equal by value. If buttons is neither current instance,
            // nothing is replaced but the method still returns true.
            if (ReferenceEquals(buttons, HostEmergencyButtons))
            {
                HostEmergencyButtons = buttons.Normalize(type);
                NotifyPropertyChanged(nameof(HostEmergencyButtons));
            }
            else if (ReferenceEquals(buttons, RoomEmergencyButtons))
            {
                RoomEmergencyButtons = buttons.Normalize(type);
                NotifyPropertyChanged(nameof(RoomEmergencyButtons));
            }
            return true;
        }

        /// <summary>
        /// Uses the trimmed custom title from the switch's visibility settings, and falls back to
        /// the built-in name when that title is null or blank.
        /// </summary>
        private string EmergencySwitchName(EmergencySwitch target)
        {
            (string? customTitle, string defaultTitle) = target switch
            {
                EmergencySwitch.Lock => (EmergencyLockOverrideVisibility.CustomTitle, "Emergency Lock Override Switch"),
                EmergencySwitch.AudioMute => (AudioMuteOverrideVisibility.CustomTitle, "Audio Mute Override Switch"),
                EmergencySwitch.EmergencyLights => (EmergencyLightSwitchVisibility.CustomTitle, "Emergency Lights Switch"),
                _ => (OverrideLightSwitches.WorkLight.CustomTitle, "Work Light Switch"),
            };
            return NormalizeSwitchTitle(customTitle) ?? defaultTitle;
        }
        /// <summary>
        /// True only when the switch is shown both while the game is stopped and while it runs. A
        /// null WorkLight entry counts as not visible.
        /// </summary>
        private bool IsEmergencySwitchAlwaysVisible(EmergencySwitch target) => target switch
        {
            EmergencySwitch.Lock => AlwaysVisible(EmergencyLockOverrideVisibility),
            EmergencySwitch.AudioMute => AlwaysVisible(AudioMuteOverrideVisibility),
            EmergencySwitch.EmergencyLights => AlwaysVisible(EmergencyLightSwitchVisibility),
            _ => OverrideLightSwitches.WorkLight is { } visibility && visibility.ShowInGameHostWhenStopped && visibility.ShowInGameHostWhenRunning
        };
        /// <summary>
        /// The property pattern also gives false for a null value.
        /// </summary>
        private static bool AlwaysVisible(CfgEmergencyGameHostVisibility visibility) => visibility is { ShowInGameHostWhenStopped: true, ShowInGameHostWhenRunning: true };
        /// <summary>
        /// Replaces the visibility record with a copy that has both flags on and keeps its title,
        /// then notifies the owning property. The work light sits inside OverrideLightSwitches, so
        /// the outer record is copied as well.
        /// </summary>
        private void ShowEmergencySwitchInBothStates(EmergencySwitch target)
        {
            CfgEmergencyGameHostVisibility ShowInBothStates(CfgEmergencyGameHostVisibility visibility)
                => visibility with { ShowInGameHostWhenStopped = true, ShowInGameHostWhenRunning = true };
            switch (target)
            {
                case EmergencySwitch.Lock:
                    EmergencyLockOverrideVisibility = ShowInBothStates(EmergencyLockOverrideVisibility);
                    NotifyPropertyChanged(nameof(EmergencyLockOverrideVisibility));
                    break;
                case EmergencySwitch.AudioMute:
                    AudioMuteOverrideVisibility = ShowInBothStates(AudioMuteOverrideVisibility);
                    NotifyPropertyChanged(nameof(AudioMuteOverrideVisibility));
                    break;
                case EmergencySwitch.EmergencyLights:
                    EmergencyLightSwitchVisibility = ShowInBothStates(EmergencyLightSwitchVisibility);
                    NotifyPropertyChanged(nameof(EmergencyLightSwitchVisibility));
                    break;
                case EmergencySwitch.WorkLight:
                    OverrideLightSwitches = OverrideLightSwitches with { WorkLight = OverrideLightSwitches.WorkLight with { ShowInGameHostWhenStopped = true, ShowInGameHostWhenRunning = true } };
                    NotifyPropertyChanged(nameof(OverrideLightSwitches));
                    break;
            }
        }
        /// <summary>
        /// Pairs an action with the label shown in the response pickers.
        /// </summary>
        public sealed record EmergencyResponseChoice(EmergencySwitchAction Action, string Label);
        /// <summary>
        /// Momentary buttons offer no "until released" choice.
        /// </summary>
        public static IReadOnlyList<EmergencyResponseChoice> MomentaryResponses { get; } =
        [
            new(EmergencySwitchAction.LeaveUnchanged, "Leave unchanged"),
            new(EmergencySwitchAction.TurnOnUntilCleared, "Turn on until manually switched off")
        ];
        /// <summary>
        /// Reuses the two instances from MomentaryResponses and puts the release choice between
        /// them, so both lists share those objects.
        /// </summary>
        public static IReadOnlyList<EmergencyResponseChoice> LatchingResponses { get; } =
        [
            MomentaryResponses[0],
            new(EmergencySwitchAction.TurnOn, "Turn on until the button is released"),
            MomentaryResponses[1]
        ];
        /// <summary>
        /// One log view model is created per instance and exposed through LogFileViewModel.
        /// </summary>
        private readonly LogFileViewModel _logFileViewModel = new LogFileViewModel();

        public RoomSettingsViewModel()
        {
            DesignerRunSettings = new DesignerRunSettingsViewModel(this);
            DesignerRunSettings.PropertyChanged += (_, _) => NotifyPropertyChanged(nameof(DesignerRunSettings));
        }

        public string TeamCountMinimum
        {
            get => _teamCountMinimum;
            set
            {
                // Any change can alter the validation message, so both properties are raised.
                if (_teamCountMinimum != value)
                {
                    _teamCountMinimum = value;
                    NotifyPropertyChanged(nameof(TeamCountMinimum));
                    NotifyPropertyChanged(nameof(TeamCountRangeError));
                }
            }
        }

        public string TeamCountMaximum
        {
            get => _teamCountMaximum;
            set
            {
                if (_teamCountMaximum != value)
                {
                    _teamCountMaximum = value;
                    NotifyPropertyChanged(nameof(TeamCountMaximum));
                    NotifyPropertyChanged(nameof(TeamCountRangeError));
                }
            }
        }

        /// <summary>
        /// Empty whenever RequestTeamCount is off. When it is on, the message appears if either
        /// bound fails to parse, if the minimum is below 1, or if the maximum is below the minimum.
        /// For example, "3" and "2" fail, "0" and "5" fail, and "1" and "1" pass.
        /// </summary>
        public string TeamCountRangeError =>
            RequestTeamCount &&
            (!int.TryParse(TeamCountMinimum, out int minimum) || minimum <= 0 ||
             !int.TryParse(TeamCountMaximum, out int maximum) || maximum < minimum)
                ? "Enter both minimum and maximum player counts. Minimum must be at least 1 and maximum must be at least minimum."
                : "";

        public bool RequestTeamCount
        {
            get => _requestTeamCount;
            set
            {
                // Turning the flag on fills the range with usable numbers. Turning it off leaves
                // the text as it is.
                if (_requestTeamCount == value)
                    return;

                _requestTeamCount = value;
                if (value)
                    InitializeTeamCountRange();
                NotifyPropertyChanged(nameof(RequestTeamCount));
                NotifyPropertyChanged(nameof(TeamCountRangeError));
            }
        }

        /// <summary>
        /// A bound that is missing, unparsable or not positive gets a default of 2 for the minimum
        /// or 8 for the maximum. The maximum is then raised to the minimum. For example, "" and ""
        /// give 2 and 8, and "10" and "4" give 10 and 10.
        /// </summary>
        private void InitializeTeamCountRange()
        {
            int minimum = int.TryParse(TeamCountMinimum, out int parsedMinimum) && parsedMinimum > 0
                ? parsedMinimum : 2;
            int maximum = int.TryParse(TeamCountMaximum, out int parsedMaximum) && parsedMaximum > 0
                ? parsedMaximum : 8;

            TeamCountMinimum = minimum.ToString();
            TeamCountMaximum = Math.Max(minimum, maximum).ToString();
        }

        /// <summary>
        /// Unparsable text takes the default of 2 or 8, and parsed values below 1 are raised to 1.
        /// For example, minimum "0" and maximum "x" give 1 and 8.
        /// </summary>
        public void NormalizeTeamCountRange(bool minimumEdited)
        {
            int minimum = int.TryParse(TeamCountMinimum, out int parsedMinimum)
                ? Math.Max(1, parsedMinimum)
                : 2;
            int maximum = int.TryParse(TeamCountMaximum, out int parsedMaximum)
                ? Math.Max(1, parsedMaximum)
                : 8;

            // The bound not being edited wins. With 5 and 3, editing the minimum gives 3 and 3,
            // and editing the maximum gives 5 and 5.
            if (minimumEdited)
                minimum = Math.Min(minimum, maximum);
            else
                maximum = Math.Max(minimum, maximum);

            TeamCountMinimum = minimum.ToString();
            TeamCountMaximum = maximum.ToString();
        }

        public bool RequestTeamInfo
        {
            get => _requestTeamInfo;
            set
            {
                if (_requestTeamInfo != value)
                {
                    _requestTeamInfo = value;
                    NotifyPropertyChanged(nameof(RequestTeamInfo));
                }
            }
        }

        public bool ForceGameSettings
        {
            get => _forceGameSettings;
            set
            {
                if (_forceGameSettings != value)
                {
                    _forceGameSettings = value;
                    NotifyPropertyChanged(nameof(ForceGameSettings));
                }
            }
        }

        /// <summary>
        /// Also raises the three radio-style booleans, so the one selected before clears in the UI.
        /// </summary>
        public HintDeliveryMode HintDeliveryMode
        {
            get => _hintDeliveryMode;
            set
            {
                if (_hintDeliveryMode == value)
                    return;

                _hintDeliveryMode = value;
                NotifyPropertyChanged(nameof(HintDeliveryMode));
                NotifyPropertyChanged(nameof(HintImmediately));
                NotifyPropertyChanged(nameof(HintAfterVideo));
                NotifyPropertyChanged(nameof(HintAfterAudio));
            }
        }

        /// <summary>
        /// Setting this to false is ignored. A mode is left only by choosing another one.
        /// </summary>
        public bool HintImmediately
        {
            get => HintDeliveryMode == HintDeliveryMode.Immediate;
            set
            {
                if (value)
                {
                    HintDeliveryMode = HintDeliveryMode.Immediate;
                }
            }
        }

        public bool HintAfterVideo
        {
            get => HintDeliveryMode == HintDeliveryMode.AfterVideo;
            set
            {
                if (value)
                {
                    HintDeliveryMode = HintDeliveryMode.AfterVideo;
                }
            }
        }
        public bool HintAfterAudio
        {
            get => HintDeliveryMode == HintDeliveryMode.AfterAudio;
            set
            {
                if (value)
                {
                    HintDeliveryMode = HintDeliveryMode.AfterAudio;
                }
            }
        }
        // Properties for the media libraries
        public static DirectoryHandler VideoDirectory => MediaManager.Instance.VideoDirectory;
        /// <summary>
        /// These static properties read the shared MediaManager and RoomDirector instances on each
        /// access, so they always reflect what those instances hold at that moment.
        /// </summary>
        public static DirectoryHandler AudioDirectory => MediaManager.Instance.AudioDirectory;
        public static DirectoryHandler ImageDirectory => MediaManager.Instance.ImageDirectory;
        public static DirectoryHandler LightEffectDirectory => MediaManager.Instance.LightEffectDirectory;
        public static DmxPersonalityViewModel DmxPersonalityViewModel => RoomDirector.Instance.DmxPersonalityViewModel;
        public static ModbusProfileViewModel ModbusProfileViewModel => RoomDirector.Instance.ModbusProfileViewModel;
        public static ResourceType ResourceType => ResourceType.UnitSetup;
        public LogFileViewModel LogFileViewModel => _logFileViewModel;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Every caller in this class passes nameof explicitly. The caller-name default applies
        /// only when the argument is left out.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public string VideoFileName
        {
            get => _videoFileName;
            set
            {
                if (value != _videoFileName)
                {
                    _videoFileName = value;
                    NotifyPropertyChanged(nameof(VideoFileName));
                }

            }
        }
        public string ImageFileName
        {
            get => _imageFileName;
            set
            {
                if (value != _imageFileName)
                {
                    _imageFileName = value;
                    NotifyPropertyChanged(nameof(ImageFileName));
                }

            }
        }
        public string AudioFileName
        {
            get => _audioFileName;
            set
            {
                if (value != _audioFileName)
                {
                    _audioFileName = value;
                    NotifyPropertyChanged(nameof(AudioFileName));
                }

            }
        }
        /// <summary>
        /// Whole seconds. SetRoom truncates the stored TimeSpan, so 12.7 seconds loads as 12.
        /// </summary>
        public int HintDurationSeconds
        {
            get => _hintDurationSeconds;
            set
            {
                if (value != _hintDurationSeconds)
                {
                    _hintDurationSeconds = value;
                    NotifyPropertyChanged(nameof(HintDurationSeconds));
                }

            }
        }
        public int HintVolumePercentage
        {
            get => _hintVolumePercentage;
            set
            {
                if (value != _hintVolumePercentage)
                {
                    _hintVolumePercentage = value;
                    NotifyPropertyChanged(nameof(HintVolumePercentage));
                }

            }
        }

        /// <summary>
        /// Whole minutes. SaveRoom turns the value back into a TimeSpan.
        /// </summary>
        public int GameDuration
        {
            get => _gameDuration;
            set
            {
                if (_gameDuration != value)
                {
                    _gameDuration = value;
                    NotifyPropertyChanged(nameof(GameDuration));
                }
            }
        }

        /// <summary>
        /// Stored in a fixed comma-and-space form. For example, "fr,  de ,,en" becomes "fr, de,
        /// en", which SaveRoom splits back into three entries.
        /// </summary>
        public string Languages
        {
            get => _languages;
            set
            {
                if (_languages != value)
                {
                    // Ensure single space after comma
                    value = string.Join(", ", value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                    _languages = value;
                    NotifyPropertyChanged(nameof(Languages));
                }
            }
        }
        public string SkillLevels
        {
            get => _skillLevels;
            set
            {
                if (_skillLevels != value)
                {
                    // A null value is treated as empty text, and entries are trimmed with empty
                    // ones dropped.
                    _skillLevels = string.Join(", ", (value ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                    NotifyPropertyChanged(nameof(SkillLevels));
                }
            }
        }

        /// <summary>
        /// SaveRoom writes this to both the room model and its resource configuration.
        /// </summary>
        public string RoomName
        {
            get => _roomName; set
            {
                if (_roomName != value)
                {
                    _roomName = value;
                    NotifyPropertyChanged(nameof(RoomName));
                }
            }
        }
        public ProjectType ProjectType
        {
            get => _projectType; set
            {
                if (_projectType != value)
                {
                    _projectType = value;
                    NotifyPropertyChanged(nameof(ProjectType));
                }
            }
        }
        public string MqttHost
        {
            get => _mqttHost; set
            {
                if (_mqttHost != value)
                {
                    _mqttHost = value;
                    NotifyPropertyChanged(nameof(MqttHost));
                }
            }
        }
        public int MqttPort
        {
            get => _mqttPort; set
            {
                if (_mqttPort != value)
                {
                    _mqttPort = value;
                    NotifyPropertyChanged(nameof(MqttPort));
                }
            }
        }
        private string _skillLevels;
        private string _videoFileName;
        private string _imageFileName;
        private string _audioFileName;
        private int _hintDurationSeconds;
        private int _hintVolumePercentage;
        private HintDeliveryMode _hintDeliveryMode;
        private int _gameDuration;
        private string _languages;
        /// <summary>
        /// Loads every field from the room's configuration. Lists and records are copied, so edits
        /// stay out of the room model until SaveRoom runs.
        /// </summary>
        public void SetRoom(DataModels.RoomModel room)
        {
            var cfg = room.ResourceConfiguration;
            RoomName = cfg.RoomName;
            ProjectType = cfg.ProjectType;
            MqttHost = cfg.Mqtt.MqttHostName;
            MqttPort = cfg.Mqtt.MqttPort;
            var lcfg = room.LogicConfiguration;
            // Fractional minutes are cut off, so 90.5 loads as 90.
            GameDuration = (int)lcfg.GameDuration.TotalMinutes; // Initialize from config
            Languages = string.Join(", ", lcfg.Languages);
            SkillLevels = string.Join(", ", lcfg.SkillLevels ?? []);
            // A stored bound of zero or less shows as empty text.
            TeamCountMinimum = lcfg.TeamCountMinimum > 0
                ? lcfg.TeamCountMinimum.ToString()
                : "";
            TeamCountMaximum = lcfg.TeamCountMaximum > 0
                ? lcfg.TeamCountMaximum.ToString()
                : "";
            RequestTeamCount = lcfg.RequestTeamCount;
            // The setter returns early when the flag already has this value, for example when the
            // room loaded before also requested counts, so the range is initialized here as well.
            // With both bounds stored as 0, this gives 2 and 8.
            if (RequestTeamCount)
                InitializeTeamCountRange();
            RequestTeamInfo = lcfg.RequestTeamInfo;
            ForceGameSettings = lcfg.ForceGameSettings;
            DesignerRunSettings.Load(lcfg.DesignerRunSettings);
            // Works on a copy. The private setter does not notify, which is why the next line
            // raises the change.
            OverrideLightSwitches = lcfg.OverrideLightSwitches?.Copy() ?? new();
            NotifyPropertyChanged(nameof(OverrideLightSwitches));
            // A missing EmergencyOutputs section passes null, which the setter turns into an empty
            // array.
            EmergencyLightOutputs = lcfg.EmergencyOutputs?.Lights;
            // Unlock lock ids are kept only when they match, case-insensitively, a logic component
            // shown as a lock. Other ids are dropped on load.
            var lockIds = lcfg.LogicComponents?.Where(component => component.PresentationType == PresentationType.Lock).Select(component => component.Id).ToHashSet(StringComparer.OrdinalIgnoreCase) ?? [];
            EmergencyUnlockLocks = lcfg.EmergencyOutputs?.UnlockLocks?.Where(lockIds.Contains).ToArray();
            // Excluded players are kept only when they match, case-insensitively, an audio player
            // smart object on an Audio Box's channel.
            var audioBoxIds = cfg.Devices?.Where(device => device.Type == Calvavio.ErcPrimitives.Types.DeviceType.CalvavioAudioBox).Select(device => device.Id).ToHashSet() ?? [];
            var playerIds = cfg.ExternalObjects?.Where(item => item.ObjectType == SmartObjectType.AudioPlayer && item.DeviceId is not null && audioBoxIds.Contains(item.DeviceId)).Select(item => item.Id).ToHashSet(StringComparer.OrdinalIgnoreCase) ?? [];
            AudioMuteExcludedPlayers = lcfg.EmergencyOutputs?.AudioMuteExcludedPlayers?.Where(playerIds.Contains).ToArray();
            var visibility = lcfg.EmergencyOutputs?.LightSwitchVisibility;
            // with {} makes a shallow copy, so edits do not change the loaded record. A missing
            // section becomes a default object.
            EmergencyLightSwitchVisibility = visibility is not null ? visibility with { } : new();
            var lockVisibility = lcfg.EmergencyOutputs?.UnlockOperationVisibility;
            EmergencyLockOverrideVisibility = lockVisibility is not null ? lockVisibility with { } : new();
            var audioMuteVisibility = lcfg.EmergencyOutputs?.AudioMuteOverrideVisibility;
            AudioMuteOverrideVisibility = audioMuteVisibility is not null ? audioMuteVisibility with { } : new();
            NotifyPropertyChanged(nameof(EmergencyLightSwitchVisibility));
            NotifyPropertyChanged(nameof(EmergencyLockOverrideVisibility));
            NotifyPropertyChanged(nameof(AudioMuteOverrideVisibility));
            // Button inputs are filtered to ids that still exist among the room's inputs.
            var inputIds = cfg.Inputs?.Select(input => input.Id).ToHashSet(StringComparer.OrdinalIgnoreCase) ?? [];
            // A stored group keeps its own button type. A missing group is built new and takes the
            // room-wide EmergencyButtonType, which SaveEmergencySettings always writes as Switch.
            CfgEmergencyButtons LoadEmergencyButtons(CfgEmergencyButtons? buttons)
                => (buttons ?? new()).Normalize(buttons?.ButtonType ?? lcfg.EmergencyButtonType) with
                {
                    InputIds = NormalizeIds(buttons?.InputIds).Where(inputIds.Contains).ToArray()
                };
            RoomEmergencyButtons = LoadEmergencyButtons(lcfg.RoomEmergencyButtons);
            HostEmergencyButtons = LoadEmergencyButtons(lcfg.HostEmergencyButtons);
            NotifyPropertyChanged(nameof(RoomEmergencyButtons));
            NotifyPropertyChanged(nameof(HostEmergencyButtons));
            VideoFileName = lcfg.DefaultHintVideoFile;
            ImageFileName = lcfg.DefaultHintImageFile;
            AudioFileName = lcfg.DefaultHintAudioFile;
            HintDeliveryMode = lcfg.HintDeliveryMode;
            HintDurationSeconds = (int)lcfg.HintDuration.TotalSeconds;
            HintVolumePercentage = lcfg.HintVolumePercentage;
        }

        public void CloseRoom()
        {
        }


        /// <summary>
        /// Writes every field back into the room model. Emergency sections that hold only defaults
        /// are stored as null.
        /// </summary>
        public void SaveRoom(DataModels.RoomModel room)
        {
            var resConfig = room.ResourceConfiguration;
            room.RoomName = RoomName;
            resConfig.RoomName = RoomName;
            resConfig.ProjectType = ProjectType;

            resConfig.Mqtt.MqttHostName = MqttHost;
            resConfig.Mqtt.MqttPort = MqttPort;

            var lcfg = room.LogicConfiguration;
            lcfg.GameDuration = TimeSpan.FromMinutes(GameDuration);
            // Splits the text back into an array. A null string is saved as an empty array.
            lcfg.Languages = Languages?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                            ?? [];
            lcfg.SkillLevels = SkillLevels?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                            ?? [];
            lcfg.RequestTeamCount = RequestTeamCount;
            // Text that does not parse is saved as 0, which SetRoom shows again as empty text.
            lcfg.TeamCountMinimum = int.TryParse(TeamCountMinimum, out int minimum) ? minimum : 0;
            lcfg.TeamCountMaximum = int.TryParse(TeamCountMaximum, out int maximum) ? maximum : 0;
            lcfg.RequestTeamInfo = RequestTeamInfo;
            lcfg.ForceGameSettings = ForceGameSettings;
            lcfg.DesignerRunSettings = DesignerRunSettings.Save();
            SaveEmergencySettings(lcfg);
            lcfg.DefaultHintVideoFile = VideoFileName;
            lcfg.DefaultHintImageFile = ImageFileName;
            lcfg.DefaultHintAudioFile = AudioFileName;
            lcfg.HintDeliveryMode = HintDeliveryMode;
            lcfg.HintDuration = TimeSpan.FromSeconds(HintDurationSeconds);
            lcfg.HintVolumePercentage = HintVolumePercentage;
        }

        /// <summary>
        /// Writes the emergency overrides, outputs, visibility and button groups into the logic
        /// configuration, and stores null for any part that holds only defaults.
        /// </summary>
        internal void SaveEmergencySettings(LogicConfiguration lcfg)
        {
            // Titles are trimmed on a copy, so the overrides being edited keep the text exactly as
            // typed.
            var oldOverrides = OverrideLightSwitches.Copy();
            oldOverrides.WorkLight.CustomTitle = NormalizeSwitchTitle(oldOverrides.WorkLight.CustomTitle);
            oldOverrides.Demo.CustomTitle = NormalizeSwitchTitle(oldOverrides.Demo.CustomTitle);
            // Compares by value with the default instance and stores null when nothing has
            // changed.
            lcfg.OverrideLightSwitches = oldOverrides == DefaultOverrideLightSwitches ? null : oldOverrides;
            var lightVisibility = SaveEmergencyVisibility(EmergencyLightSwitchVisibility);
            var lockVisibility = SaveEmergencyVisibility(EmergencyLockOverrideVisibility);
            var audioMuteVisibility = SaveEmergencyVisibility(AudioMuteOverrideVisibility);
            // The outputs section is written only when some list is non-empty or some visibility
            // record is kept. Its arrays are new copies of the arrays held here.
            lcfg.EmergencyOutputs = EmergencyLightOutputs.Length > 0 || EmergencyUnlockLocks.Length > 0 || AudioMuteExcludedPlayers.Length > 0 || lightVisibility is not null || lockVisibility is not null || audioMuteVisibility is not null ? new() { Lights = [.. EmergencyLightOutputs], UnlockLocks = [.. EmergencyUnlockLocks], AudioMuteExcludedPlayers = [.. AudioMuteExcludedPlayers], LightSwitchVisibility = lightVisibility, UnlockOperationVisibility = lockVisibility, AudioMuteOverrideVisibility = audioMuteVisibility } : null;
            lcfg.RoomEmergencyButtons = SaveEmergencyButtons(RoomEmergencyButtons);
            lcfg.HostEmergencyButtons = SaveEmergencyButtons(HostEmergencyButtons);
            // Each group now carries its own type, so the room-wide value is reset to Switch, the
            // type LoadEmergencyButtons gives a group that is missing.
            lcfg.EmergencyButtonType = EmergencyButtonType.Latching;
        }
        /// <summary>
        /// Null when there is no title and neither flag is set. Otherwise returns a copy with the
        /// trimmed title.
        /// </summary>
        private static CfgEmergencyGameHostVisibility SaveEmergencyVisibility(CfgEmergencyGameHostVisibility visibility)
        {
            string? title = NormalizeSwitchTitle(visibility.CustomTitle);
            return title == null && !visibility.ShowInGameHostWhenStopped && !visibility.ShowInGameHostWhenRunning ? null : visibility with { CustomTitle = title };
        }

        /// <summary>
        /// "  Main  " becomes "Main", and null or whitespace-only text becomes null.
        /// </summary>
        private static string NormalizeSwitchTitle(string? title) =>
            string.IsNullOrWhiteSpace(title) ? null : title.Trim();
    }
}
