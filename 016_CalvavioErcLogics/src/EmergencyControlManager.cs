/*
 * Combines operator requests and emergency-button inputs into the effective state of four
 * overrides: emergency light outputs, lock release, audio mute, and one light preset (work or
 * demo). Input changes arrive through HandleAction and operator switches through
 * HandleOperatorAction. Both update state and then call Apply, which makes ApplyOverrides push
 * only the changes through the callbacks and dispatchers. Apply then republishes the warning
 * messages and the pressed and released button lists when they differ. Start must run before
 * inputs arrive, because it subscribes to them and reads the initial emergency light state. Stop
 * unsubscribes and withdraws the preset overrides and the audio mute.
 */
using System.Drawing;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcControl;
using Calvavio.ErcControl.Dispatcher;
using Calvavio.ErcControl.Lighting;
using Calvavio.ErcBasics.Types;
using Serilog;

namespace Calvavio.ErcLogics;

/// Manages the overrides for emergency lights, lock release, audio mute and the work and demo
/// light presets, switched by the operator or held and latched by emergency buttons.
internal sealed class EmergencyControlManager : IActionSubscriber
{
    /// <summary>
    /// At most one preset applies at a time; ValuesFor maps Off to the shared empty preset.
    /// </summary>
    private enum Preset
    {
        Off,
        Work,
        Demo
    }

    /// <summary>
    /// One bit per latchable override, so a group's latches combine with | and are removed with
    /// &amp; ~.
    /// </summary>
    [Flags]
    private enum EmergencyLatch
    {
        None = 0,
        Lights = 1 << 0,
        Locks = 1 << 1,
        AudioMute = 1 << 2,
        WorkLight = 1 << 3
    }

    /// <summary>
    /// Light values and scene ids keyed case-insensitively by object id; a Count of zero means the
    /// preset has nothing to apply, which also disables latching and holding the work light.
    /// </summary>
    private sealed class PresetValues
    {
        public Dictionary<string, LightingOverrideValue> Lights { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, Guid> Scenes { get; } = new(StringComparer.OrdinalIgnoreCase);

        public int Count => Lights.Count + Scenes.Count;
    }

    /// <summary>
    /// Shared instance for Preset.Off, so switching to Off clears every entry of the previous
    /// preset and applies nothing new.
    /// </summary>
    private static readonly PresetValues EmptyPreset = new();

    private sealed class ButtonGroup
    {
        public ButtonGroup(CfgEmergencyButtons? settings, HashSet<string> available, EmergencyButtonType fallbackType)
        {
            // Missing settings are replaced by a default object, and Normalize gets the group's
            // own button type or, when that is absent, the type from the logic configuration.
            Settings = (settings ?? new CfgEmergencyButtons()).Normalize(settings?.ButtonType ?? fallbackType);
            // Keeps only configured ids that exist as resource inputs, compared
            // case-insensitively; blank ids are dropped by IdSet.
            InputIds = available.Where(IdSet(settings?.InputIds).Contains).ToArray();
            // A blank or missing alarm message falls back to a fixed text; otherwise the
            // configured text is trimmed.
            Message = string.IsNullOrWhiteSpace(settings?.AlarmMessage)
                ? "Emergency button activated."
                : settings.AlarmMessage.Trim();
        }

        public CfgEmergencyButtons Settings { get; }
        public string[] InputIds { get; }
        /// <summary>
        /// True while any of the group's inputs is pressed; UpdateButtons recomputes it on every
        /// input change.
        /// </summary>
        public bool Active { get; set; }
        public EmergencyLatch Latched { get; set; }
        /// <summary>
        /// Inputs pressed while the group had a latch; Apply reports those that are now released.
        /// </summary>
        public HashSet<string> LatchedInputIds { get; } = new(StringComparer.OrdinalIgnoreCase);
        public string Message { get; }

        /// <summary>
        /// Removes only the given bits; the remembered input ids are forgotten once no latch
        /// remains. Example: Latched = Lights|Locks, clearing Lights leaves Locks and keeps the
        /// ids.
        /// </summary>
        public void ClearLatch(EmergencyLatch latch)
        {
            Latched &= ~latch;
            if (Latched == EmergencyLatch.None)
                LatchedInputIds.Clear();
        }

        /// <summary>
        /// Only a Normal-type group holds, and only while pressed; any action other than None
        /// counts, so a Latched setting also holds during the press.
        /// </summary>
        public bool Holds(Func<CfgEmergencyButtons, EmergencySwitchAction> select)
        {
            return Active &&
                   Settings.ButtonType == EmergencyButtonType.Momentary &&
                   select(Settings) != EmergencySwitchAction.LeaveUnchanged;
        }
    }

    /// <summary>
    /// Control id to title from the catalog; it decides which operator ids are accepted and which
    /// statuses Notify publishes.
    /// </summary>
    private readonly Dictionary<string, string> _controls;
    private readonly PresetValues _work;
    private readonly PresetValues _demo;
    private readonly Action<string, LightingOverrideValue?> _applyOverride;
    private readonly Action<bool>? _applyAudioMute;
    private readonly Action<string, Guid?>? _applySceneOverride;
    private readonly CfgOverrideLightSwitch? _workSwitch;
    private readonly CfgOverrideLightSwitch? _demoSwitch;
    /// <summary>
    /// Outputs switched for emergency lights; an empty array keeps that override permanently off.
    /// </summary>
    private readonly CfgInputOutput[] _emergencyOutputs;
    private readonly LogicComponent[] _locks;
    private readonly string[] _lockOutputs;
    /// <summary>
    /// Last known pressed state per emergency input, shared by both groups; an input listed in both
    /// groups appears once.
    /// </summary>
    private readonly Dictionary<string, bool> _inputs;
    private readonly ButtonGroup _roomButtons;
    private readonly ButtonGroup _hostButtons;
    /// <summary>
    /// Requested values come from the operator, effective values are what was last applied;
    /// ApplyOverrides acts only where they differ.
    /// </summary>
    private Preset _requestedPreset = Preset.Off, _effectivePreset = Preset.Off;
    private bool _requestedEmergencyLights, _effectiveEmergencyLights;
    private bool _requestedLockOverride, _effectiveLockOverride;
    private bool _requestedAudioMute, _effectiveAudioMute;

    /// <summary>
    /// What the emergency buttons currently demand (lock, lights, audio mute, work light);
    /// GetStatus uses it to set ActivatedByEmergencyButton.
    /// </summary>
    private (bool Lock, bool Lights, bool AudioMute, bool WorkLight) _emergencyRequests;

    internal string[] EmergencyMessages { get; private set; } = [];
    internal string[] PressedEmergencyButtonIds { get; private set; } = [];
    internal string[] ReleasedEmergencyButtonIds { get; private set; } = [];

    public string Id => "EmergencyControlManager";
    public SubscriberPriority Priority => SubscriberPriority.High;

    internal EmergencyControlManager(LogicConfiguration config, ResourceConfiguration resources,
        Action<string, LightingOverrideValue?> applyOverride, Action<bool>? applyAudioMute = null,
        Action<string, Guid?>? applySceneOverride = null)
    {
        // ToDictionary throws if the catalog yields the same id twice.
        _controls = EmergencyControlCatalog.Create(config).ToDictionary(control => control.Id, control => control.Title);
        _applyOverride = applyOverride;
        _applyAudioMute = applyAudioMute;
        _applySceneOverride = applySceneOverride;
        _work = ReadPreset(config.WorkLightDefaults);
        _demo = ReadPreset(config.DemoLightDefaults);
        _workSwitch = config.OverrideLightSwitches?.WorkLight;
        _demoSwitch = config.OverrideLightSwitches?.Demo;
        var outputIds = IdSet(config.EmergencyOutputs?.Lights);
        // Only outputs that both exist in the resources and are listed in the configuration are
        // driven.
        _emergencyOutputs = (resources?.Outputs ?? []).Where(output => outputIds.Contains(output.Id)).ToArray();
        var lockIds = IdSet(config.EmergencyOutputs?.UnlockLocks);
        // Components must be listed and have the Lock presentation type; ids the component manager
        // does not resolve to a LogicComponent are dropped by OfType, and duplicates are removed.
        _locks = (config.LogicComponents ?? [])
            .Where(component => component.PresentationType == PresentationType.Lock && lockIds.Contains(component.Id))
            .Select(component => LogicComponentManager.Instance.GetLogicComponent(component.Id))
            .OfType<LogicComponent>().Distinct().ToArray();
        // Components without an emergency lock output id add nothing here.
        _lockOutputs = _locks.Select(component => component.EmergencyLockOutputId!).Where(id => !string.IsNullOrEmpty(id))
            .Distinct().ToArray();
        var available = (resources?.Inputs ?? []).Select(input => input.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        _roomButtons = new ButtonGroup(config.RoomEmergencyButtons, available, config.EmergencyButtonType);
        _hostButtons = new ButtonGroup(config.HostEmergencyButtons, available, config.EmergencyButtonType);
        // Case-insensitive union of both groups' inputs, all starting as released.
        _inputs = _roomButtons.InputIds.Concat(_hostButtons.InputIds).Distinct(StringComparer.OrdinalIgnoreCase)
            .ToDictionary(id => id, _ => false, StringComparer.OrdinalIgnoreCase);
    }

    internal void Start()
    {
        foreach (var outputId in _lockOutputs) CommandDispatcher.Instance.RegisterOutputHold(outputId);
        foreach (var inputId in _inputs.Keys) ActionDispatcher.Instance.Subscribe(inputId, this);
        // Emergency lights count as on only when every output has an int data point whose nonzero
        // state differs from Invert; for example, Invert true and value 0 counts as on. A missing
        // or non-int value makes the result off. Setting the requested value to the same result
        // keeps the first Apply from switching the outputs.
        _effectiveEmergencyLights = _requestedEmergencyLights = _emergencyOutputs.Length > 0 &&
                                                                _emergencyOutputs.All(output =>
                                                                    LogicMaster.Instance.DataPointManager?.GetDataPoint(output.Id) is
                                                                        { Value: int value } &&
                                                                    (value != 0) != output.Invert);
    }

    internal void Stop()
    {
        // Only preset overrides and audio mute are withdrawn here; the effective fields keep their
        // values.
        foreach (var inputId in _inputs.Keys) ActionDispatcher.Instance.Unsubscribe(inputId, this);
        foreach (var outputId in _lockOutputs) CommandDispatcher.Instance.UnregisterOutputHold(outputId);
        var values = ValuesFor(_effectivePreset);
        foreach (var lightId in values.Lights.Keys) _applyOverride.Invoke(lightId, null);
        foreach (var sceneId in values.Scenes.Keys) _applySceneOverride?.Invoke(sceneId, null);
        if (_effectiveAudioMute) _applyAudioMute?.Invoke(false);
    }

    public void HandleAction(DispatchableAction action)
    {
        // Ignores anything but input value actions for tracked emergency inputs.
        if (action.ActionType != ActionType.ValueChanged || !action.TryGetAttribute("Value", out DataPoint data) ||
            data.ResourceType != ResourceType.Input || !_inputs.TryGetValue(data.Id, out var oldValue))
            return;
        // Bools are taken as is and ints as nonzero-true; other types and unchanged values return
        // early, so a repeated report cannot set a latch again.
        bool? value = data.Value is bool flag ? flag : data.Value is int number ? number != 0 : null;
        if (value is null || value == oldValue) return;
        _inputs[data.Id] = value.Value;
        // Both groups are updated because one input may belong to both.
        UpdateButtons(_roomButtons, data.Id, value.Value);
        UpdateButtons(_hostButtons, data.Id, value.Value);
        Apply();
    }

    private void UpdateButtons(ButtonGroup group, string changedInput, bool pressed)
    {
        // Recomputed from all of the group's inputs, so releasing one button leaves the group
        // active while another is pressed.
        group.Active = group.InputIds.Any(id => _inputs[id]);
        // Latches are set only by a press of one of this group's inputs; a release never sets or
        // clears them.
        if (!pressed || !Array.Exists(group.InputIds, id => string.Equals(id, changedInput, StringComparison.OrdinalIgnoreCase)))
            return;
        // A bit is set only if the override has something to drive: no outputs, no locks or an
        // empty work preset leave it off, while audio mute can always latch.
        if (group.Settings.EmergencyLights == EmergencySwitchAction.TurnOnUntilCleared && _emergencyOutputs.Length > 0)
            group.Latched |= EmergencyLatch.Lights;
        if (group.Settings.LockOverride == EmergencySwitchAction.TurnOnUntilCleared && _locks.Length > 0)
            group.Latched |= EmergencyLatch.Locks;
        if (group.Settings.AudioMuteOverride == EmergencySwitchAction.TurnOnUntilCleared)
            group.Latched |= EmergencyLatch.AudioMute;
        if (group.Settings.WorkLights == EmergencySwitchAction.TurnOnUntilCleared && _work.Count > 0)
            group.Latched |= EmergencyLatch.WorkLight;
        // The input is recorded whenever the group has any latch, including latches set by earlier
        // presses.
        if (group.Latched != EmergencyLatch.None) group.LatchedInputIds.Add(changedInput);
    }

    internal bool HandleOperatorAction(string id, ActionType action)
    {
        // Unknown ids return false; known ids return true even when the action type is ignored.
        if (!_controls.ContainsKey(id))
            return false;

        // The Game Host's switch tiles and the Prepper page send SwitchOn/SwitchOff.
        if (action is not (ActionType.TaskDeactivate or ActionType.TaskActivate or ActionType.SwitchOn or ActionType.SwitchOff)) return true;
        var active = action is ActionType.TaskActivate or ActionType.SwitchOn;
        if (id == "System.EmergencyLights")
        {
            _requestedEmergencyLights = active;
            // The latch is cleared only if no button holds this override; while a button is
            // pressed the latch stays and keeps the override on after release.
            if (!active && !IsHeld(group => group.EmergencyLights)) ClearLatch(EmergencyLatch.Lights);
        }
        else if (id == "System.EmergencyUnlock")
        {
            _requestedLockOverride = active;
            if (!active && !IsHeld(group => group.LockOverride)) ClearLatch(EmergencyLatch.Locks);
        }
        else if (id == "System.AudioMuteOverride")
        {
            _requestedAudioMute = active;
            if (!active && !IsHeld(group => group.AudioMuteOverride)) ClearLatch(EmergencyLatch.AudioMute);
        }
        else
        {
            // Any accepted id other than the three above and the work light is treated as the demo
            // light.
            var selected = id == "System.WorkLight" ? Preset.Work : Preset.Demo;
            // Activating one preset replaces the other; deactivating one only turns the preset off
            // if it is the requested one, so deactivating Demo while Work is requested leaves
            // Work.
            if (active)
                _requestedPreset = selected;
            else if (_requestedPreset == selected)
                _requestedPreset = Preset.Off;
            // Only the work preset has a latch to clear.
            if (!active && selected == Preset.Work && !IsHeld(group => group.WorkLights))
                ClearLatch(EmergencyLatch.WorkLight);
        }

        Apply();
        return true;
    }

    /// <summary>
    /// Lists the controls that are on, with their titles and whether a pressed button holds them;
    /// latches alone are not reported as held.
    /// </summary>
    internal DtoActiveStartOverride[] GetActiveStartOverrides() => _controls
        .Where(control => GetStatus(control.Key).IsOn)
        .Select(control => new DtoActiveStartOverride(
            control.Key,
            control.Value,
            IsHeldByEmergencyButton(control.Key)))
        .ToArray();

    private bool IsHeldByEmergencyButton(string id) => id switch
    {
        "System.WorkLight" => _work.Count > 0 && IsHeld(group => group.WorkLights),
        "System.EmergencyLights" => IsHeld(group => group.EmergencyLights),
        "System.EmergencyUnlock" => IsHeld(group => group.LockOverride),
        "System.AudioMuteOverride" => IsHeld(group => group.AudioMuteOverride),
        _ => false
    };

    /// <summary>
    /// Clears all operator requests and all latches; buttons still pressed keep holding their
    /// overrides.
    /// </summary>
    internal void ClearStartOverrides()
    {
        _requestedPreset = Preset.Off;
        _requestedEmergencyLights = _requestedLockOverride = _requestedAudioMute = false;
        ClearLatch(EmergencyLatch.Lights | EmergencyLatch.Locks | EmergencyLatch.AudioMute | EmergencyLatch.WorkLight);
        Apply();
    }

    internal void Reset()
    {
        // Prefers a non-empty work preset over a non-empty demo preset; with neither configured,
        // the requested preset stays as it is.
        if (_workSwitch?.AutoSwitchOnOnReset == true && _work.Count > 0) _requestedPreset = Preset.Work;
        else if (_demoSwitch?.AutoSwitchOnOnReset == true && _demo.Count > 0) _requestedPreset = Preset.Demo;
        Apply();
    }

    private void Apply()
    {
        ApplyOverrides();
        // Messages of groups that are pressed or latched, deduplicated, so two groups with the
        // same text give one message.
        var messages = new[] { _roomButtons, _hostButtons }
            .Where(group => group.Active || group.Latched != EmergencyLatch.None)
            .Select(group => group.Message)
            .Distinct()
            .ToArray();
        var active = _inputs.Keys.Where(id => _inputs[id]).ToArray();
        // A latched button that was let go stays listed as released until its group's last latch
        // is cleared.
        var released = _inputs.Keys.Where(id =>
            !_inputs[id] && (_roomButtons.LatchedInputIds.Contains(id) || _hostButtons.LatchedInputIds.Contains(id))).ToArray();
        // The warning notification fires only when one of the three lists changes, compared
        // element by element in order.
        if (!messages.SequenceEqual(EmergencyMessages) ||
            !active.SequenceEqual(PressedEmergencyButtonIds) ||
            !released.SequenceEqual(ReleasedEmergencyButtonIds))
        {
            EmergencyMessages = messages;
            PressedEmergencyButtonIds = active;
            ReleasedEmergencyButtonIds = released;
            GameController.Instance.NotifyEmergencyWarningChanged();
        }
    }

    private void ClearLatch(EmergencyLatch latch)
    {
        _roomButtons.ClearLatch(latch);
        _hostButtons.ClearLatch(latch);
    }

    private void ApplyOverrides()
    {
        // A latch from either group applies.
        var latch = _roomButtons.Latched | _hostButtons.Latched;
        // Each demand is either latched or held; the work light also needs a non-empty work
        // preset.
        var emergencyRequests = (
            latch.HasFlag(EmergencyLatch.Locks) || IsHeld(group => group.LockOverride),
            latch.HasFlag(EmergencyLatch.Lights) || IsHeld(group => group.EmergencyLights),
            latch.HasFlag(EmergencyLatch.AudioMute) || IsHeld(group => group.AudioMuteOverride),
            _work.Count > 0 && (latch.HasFlag(EmergencyLatch.WorkLight) || IsHeld(group => group.WorkLights)));
        // Operator request or emergency demand, masked by availability; with no lock components
        // the lock override is always false.
        var lockOverride = _locks.Length > 0 && (_requestedLockOverride || emergencyRequests.Item1);
        var emergencyLights = _emergencyOutputs.Length > 0 && (_requestedEmergencyLights || emergencyRequests.Item2);
        var audioMute = _requestedAudioMute || emergencyRequests.Item3;
        // An emergency work-light demand overrides the operator's preset; with Demo requested and
        // the work light latched, Work applies.
        var preset = emergencyRequests.Item4 ? Preset.Work : _requestedPreset;
        // The emergency tuple is compared too, so a change only in who demands an override still
        // republishes the statuses.
        if (lockOverride == _effectiveLockOverride && emergencyLights == _effectiveEmergencyLights &&
            preset == _effectivePreset && audioMute == _effectiveAudioMute &&
            emergencyRequests == _emergencyRequests)
            return;

        // Mute is applied first, independently of the other overrides.
        if (audioMute != _effectiveAudioMute)
        {
            _effectiveAudioMute = audioMute;
            _applyAudioMute?.Invoke(audioMute);
        }

        if (lockOverride != _effectiveLockOverride)
        {
            // Every lock component is switched, and then one Finalize command is dispatched.
            foreach (var component in _locks) component.SetEmergencyLockOverride(lockOverride);
            _effectiveLockOverride = lockOverride;
            FinalizeOutputs();
        }

        if (emergencyLights != _effectiveEmergencyLights)
        {
            foreach (var output in _emergencyOutputs)
            {
                var command = new DispatchableCommand(output.Id, CommandType.OutputOnOff);
                // Each output gets 1 when emergencyLights differs from Invert, so an inverted
                // output gets 0 to turn the lights on.
                command.AddAttribute("Value", emergencyLights != output.Invert ? 1 : 0);
                CommandDispatcher.Instance.DispatchCommand(command);
            }

            FinalizeOutputs();
            _effectiveEmergencyLights = emergencyLights;
        }

        // Entries of the old preset missing from the new one are cleared first, then every new
        // entry is applied; ids present in both are overwritten rather than cleared.
        if (preset != _effectivePreset)
        {
            var previous = ValuesFor(_effectivePreset);
            var next = ValuesFor(preset);
            foreach (var lightId in previous.Lights.Keys.Where(id => !next.Lights.ContainsKey(id)))
                _applyOverride.Invoke(lightId, null);
            foreach (var sceneId in previous.Scenes.Keys.Where(id => !next.Scenes.ContainsKey(id)))
                _applySceneOverride?.Invoke(sceneId, null);
            foreach (var (lightId, lightValue) in next.Lights) _applyOverride.Invoke(lightId, lightValue);
            foreach (var (sceneId, scene) in next.Scenes) _applySceneOverride?.Invoke(sceneId, scene);
            _effectivePreset = preset;
        }
        // Stored before Notify so GetStatus reports the new emergency demands.
        _emergencyRequests = emergencyRequests;
        Notify();
    }

    /// <summary>
    /// An override is held when either group holds it.
    /// </summary>
    private bool IsHeld(Func<CfgEmergencyButtons, EmergencySwitchAction> select) =>
        _roomButtons.Holds(select) || _hostButtons.Holds(select);

    /// Publishes the current switch state. <paramref name="connectionId"/> targets a
    /// single connection.
    internal void Notify(string? connectionId = null)
    {
        // Publishes one status per catalog control; a null connectionId is passed through
        // unchanged.
        foreach (var id in _controls.Keys)
            LogicMaster.Instance.EventNotifier?.NotifyTaskState(GetStatus(id), connectionId);
    }

    private DtoTaskStatus GetStatus(string id)
    {
        // Unknown ids report off, and the demo light is never marked as activated by a button.
        var (isOn, byEmergencyButton) = id switch
        {
            "System.EmergencyLights" => (_effectiveEmergencyLights, _emergencyRequests.Item2),
            "System.EmergencyUnlock" => (_effectiveLockOverride, _emergencyRequests.Item1),
            "System.AudioMuteOverride" => (_effectiveAudioMute, _emergencyRequests.Item3),
            "System.WorkLight" => (_effectivePreset == Preset.Work, _emergencyRequests.Item4),
            "System.DemoLight" => (_effectivePreset == Preset.Demo, false),
            _ => (false, false)
        };
        // TaskState is always Active; ActivatedByEmergencyButton needs the control to be on and
        // demanded by buttons.
        return new DtoTaskStatus
        {
            Id = id, TaskState = TaskState.Active, IsOn = isOn,
            ActivatedByEmergencyButton = isOn && byEmergencyButton
        };
    }

    private static void FinalizeOutputs() =>
        CommandDispatcher.Instance.DispatchCommand(new DispatchableCommand("CommandSequence", CommandType.Finalize));

    private PresetValues ValuesFor(Preset preset) => preset switch
    {
        Preset.Work => _work,
        Preset.Demo => _demo,
        _ => EmptyPreset
    };

    /// <summary>
    /// Drops blank ids and compares case-insensitively; a null sequence yields an empty set.
    /// </summary>
    private static HashSet<string> IdSet(IEnumerable<string>? ids) =>
        (ids ?? []).Where(id => !string.IsNullOrWhiteSpace(id)).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// ActivateScene and Scene commands (the Designer's, a Hue scene controller's scene) become scene
    /// entries, OutputAnalog and Send commands (the Designer's, a light's value) become light
    /// entries, and other command types are ignored; a later command for the same object id replaces
    /// an earlier one.
    /// </summary>
    private static PresetValues ReadPreset(CfgDefaults? defaults)
    {
        var values = new PresetValues();
        foreach (var command in defaults?.Commands ?? [])
        {
            if (command is null || string.IsNullOrWhiteSpace(command.ObjectId))
                continue;
            if (command.CommandType is CommandType.ActivateScene or CommandType.Scene)
            {
                var sceneId = command.Attributes?.FirstOrDefault(attribute => attribute.Name == "Scene")?.Value;
                // Unparseable scene ids and the empty Guid are skipped.
                if (Guid.TryParse(sceneId, out var scene) && scene != Guid.Empty)
                    values.Scenes[command.ObjectId] = scene;
                continue;
            }
            if (command.CommandType is not (CommandType.OutputAnalog or CommandType.Send))
                continue;
            try
            {
                var attributes = CommandDefinition.CreateFromConfig(command).Attributes;
                // ByteValue takes precedence over Intensity: ByteValue 128 gives 128/255 ≈ 0.502,
                // and with neither attribute the brightness is 1.0.
                int? byteValue = attributes.GetValueOrDefault("ByteValue") as int?;
                var brightness = attributes.GetValueOrDefault("Intensity") is double intensity ? intensity : 1.0;
                var value = new LightingOverrideValue(
                    byteValue is null ? brightness : byteValue.Value / 255.0,
                    attributes.GetValueOrDefault("Color") as Color?,
                    attributes.GetValueOrDefault("Temperature") as double?)
                { ByteValue = byteValue };
                // Validation and parsing failures of the three caught exception types only log a
                // warning and skip the light; other exceptions propagate.
                value.Validate();
                values.Lights[command.ObjectId] = value;
            }
            catch (Exception ex) when (ex is ArgumentException or FormatException or OverflowException)
            {
                Log.Warning(ex, "Ignoring invalid light override for {LightId}", command.ObjectId);
            }
        }
        return values;
    }
}
