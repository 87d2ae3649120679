/*
 * Drives a dialog that creates one room object of a chosen resource type, optionally tied to a
 * device channel or restricted to a DMX light group. The constructor fixes the type when a channel
 * or DMX-only mode is given, then picks a group and subgroup and asks for a suggested ID. Setters
 * accept only values from their current choice lists and raise change events for every property
 * derived from them, so dependent lists stay in step. Validate reports the first problem as text,
 * and Create calls it, builds the object through the matching director view model, files it into
 * the chosen group and subgroup, and records the ID for later suggestions.
 */
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcBasicsUi.Helpers;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Helpers;
using System.ComponentModel;

namespace Calvavio.ErcDesigner.ViewModels;

/// <summary>
/// One entry in the type picker: the resource type, its display label, and the base ID passed to
/// the name suggester.
/// </summary>
public sealed record ObjectCreationType(ResourceType Value, string Name, string DefaultId);
/// <summary>
/// Holds the dialog state; callers should call Validate, or rely on Create throwing, before
/// treating the result as usable.
/// </summary>
public sealed class CreateObjectViewModel : INotifyPropertyChanged
{
    private readonly RoomDirector _director;
    private readonly RoomModel? _room;
    private readonly DeviceChannelModel? _channel;
    private readonly bool _dmxGroupOnly;
    /// <summary>
    /// Sentinel "(No subgroup)" entry, always first in Subgroups; Create stores it as a null
    /// Subgroup.
    /// </summary>
    private readonly RoomOrganizationNodeModel _general = new("", "(No subgroup)", RoomOrganizationNodeKind.Subgroup, null);
    private ObjectCreationType? _selectedType;
    private RoomOrganizationNodeModel _group;
    private RoomOrganizationNodeModel _subgroup;
    private string _objectId = "";
    /// <summary>
    /// Last ID this dialog proposed, used to tell an untouched ID from one the user typed.
    /// </summary>
    private string? _suggestion;
    private bool _isDmxGroup;
    private LightType _lightType = LightType.SingleColor;
    private SmartObjectType _smartType = SmartObjectType.None;
    public event PropertyChangedEventHandler? PropertyChanged;
    public IReadOnlyList<ObjectCreationType> Types { get; } =
    [
        new(ResourceType.Actuator, NameHelper.GetEnumName(ResourceType.Actuator), "PositionControl"),
        new(ResourceType.Input, "Input", "InputObject"),
        new(ResourceType.Light, "Light", "Light"),
        new(ResourceType.Output, "Output", "OutputObject"),
        new(ResourceType.RfidReader, "RFID Reader", "RfidObject"),
        new(ResourceType.Sensor, "Sensor", "SensorObject"),
        new(ResourceType.SmartObject, "Smart Object", "Object"),
        new(ResourceType.TextInput, "Text Input", "TextInput"),
        new(ResourceType.InternalObject, "Variable", "Variable")
    ];
    public CreateObjectViewModel(RoomDirector director, ResourceType? type = null,
        RoomOrganizationNodeModel? group = null, RoomOrganizationNodeModel? subgroup = null,
        DeviceChannelModel? channel = null, bool dmxGroupOnly = false)
    {
        _director = director;
        _room = director.CurrentRoom;
        _channel = channel;
        _dmxGroupOnly = dmxGroupOnly;
        // A channel's own type wins, then DMX-only mode forces Light, otherwise the caller's type;
        // a null result leaves the type open to the user.
        ResourceType? fixedType = channel is not null ? channel.ResourceType
            : dmxGroupOnly ? ResourceType.Light
            : type;
        CanChooseType = fixedType == null;
        // Single throws if the fixed type has no entry in Types.
        _selectedType = fixedType is null ? null : Types.Single(t => t.Value == fixedType);
        // This must run before the next line, because Subgroups reads SelectedGroup, which returns
        // _group; a group not offered falls back to the root node.
        _group = Groups.Contains(group) ? group! : director.RoomOverviewViewModel.Root;
        _subgroup = Subgroups.Contains(subgroup) ? subgroup! : _general;
        _isDmxGroup = dmxGroupOnly;
        _lightType = channel?.LightType ?? LightType.SingleColor;
        _smartType = channel?.ExternalObjectType ?? SmartObjectType.None;
        SuggestName();
    }
    public bool CanChooseType { get; }
    public bool CanChooseSubtype => _channel == null;
    public bool IsLight => SelectedType?.Value == ResourceType.Light;
    public bool IsSmartObject => SelectedType?.Value == ResourceType.SmartObject;
    /// <summary>
    /// The DMX group option appears only for new lights not bound to a channel, and only when DMX
    /// devices exist or the dialog was opened in DMX-only mode.
    /// </summary>
    public bool ShowDmxGroup => IsLight && _channel == null && (_dmxGroupOnly || _director.DeviceViewModel.HasDmxDevices);
    public bool CanChooseDmxGroup => !_dmxGroupOnly;
    public ObjectCreationType? SelectedType
    {
        get => _selectedType;
        set
        {
            // Ignored when the type is fixed, and for values not in Types or unchanged, so no
            // events fire in those cases.
            if (!CanChooseType || value == null || !Types.Contains(value) || value == _selectedType) return;
            _selectedType = value;
            // Changing type clears DMX-group mode, since it only applies to lights.
            _isDmxGroup = false;
            Notify(nameof(SelectedType), nameof(IsLight), nameof(IsSmartObject), nameof(ShowDmxGroup), nameof(IsDmxGroup), nameof(LightTypes));
            SuggestName();
        }
    }
    public string ObjectId { get => _objectId; set { _objectId = value; Notify(nameof(ObjectId)); } }
    public bool IsDmxGroup
    {
        get => _isDmxGroup;
        set
        {
            if (!CanChooseDmxGroup || !ShowDmxGroup || value == _isDmxGroup) return;
            _isDmxGroup = value;
            // Switching between group and channel light types swaps the LightTypes list; if the
            // current type is not allowed, it falls back to the alphabetically first allowed one.
            if (!LightTypes.Contains(_lightType)) { _lightType = LightTypes.First(); }
            Notify(nameof(IsDmxGroup), nameof(LightTypes), nameof(LightType));
            SuggestName();
        }
    }
    /// <summary>
    /// Sorted by enum name, so First() in the IsDmxGroup setter means the alphabetically first
    /// type.
    /// </summary>
    public LightType[] LightTypes => (IsDmxGroup ? DmxGroupCompatibility.AllowedGroupLightTypes : DmxChannelLayout.BasicTypes)
        .OrderBy(t => t.ToString(), StringComparer.OrdinalIgnoreCase).ToArray();
    public LightType LightType
    {
        get => _lightType;
        set { if (CanChooseSubtype && LightTypes.Contains(value)) { _lightType = value; Notify(nameof(LightType)); } }
    }
    /// <summary>
    /// None is left out, so the constructor's default of None is never a valid choice and Validate
    /// rejects it for smart objects.
    /// </summary>
    public SmartObjectType[] SmartTypes => [.. Enum.GetValues<SmartObjectType>().Where(t => t != SmartObjectType.None).OrderBy(t => t.ToString(), StringComparer.OrdinalIgnoreCase)];
    public SmartObjectType SmartType
    {
        get => _smartType;
        set { if (CanChooseSubtype && SmartTypes.Contains(value)) { _smartType = value; Notify(nameof(SmartType)); } }
    }
    /// <summary>
    /// The root node is listed alongside its direct children and sorted with them by name.
    /// </summary>
    public RoomOrganizationNodeModel[] Groups =>
    [.. new[] { _director.RoomOverviewViewModel.Root }.Concat(_director.RoomOverviewViewModel.Root.Children)
        .OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase)];
    public RoomOrganizationNodeModel[] Subgroups =>
    [_general, .. _director.RoomOverviewViewModel.SubgroupsFor(SelectedGroup).OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase)];
    public RoomOrganizationNodeModel SelectedGroup
    {
        get => _group;
        set
        {
            if (value == null || !Groups.Contains(value) || ReferenceEquals(_group, value)) return;
            _group = value;
            // Subgroups depend on the group, so the selection resets to the sentinel rather than
            // keeping a subgroup from another group.
            _subgroup = _general;
            Notify(nameof(SelectedGroup), nameof(Subgroups), nameof(SelectedSubgroup));
        }
    }
    public RoomOrganizationNodeModel SelectedSubgroup
    {
        get => _subgroup;
        set
        {
            if (value != null && Subgroups.Contains(value)) { _subgroup = value; Notify(nameof(SelectedSubgroup)); }
        }
    }
    /// <summary>
    /// An ID counts as taken if the director reports it, if any tracked item has it regardless of
    /// case, or if a DMX group uses it.
    /// </summary>
    private bool IdExists(string id) =>
        _director.ObjectIdExists(id) || _director.OrganizationTracker.Items.Any(i => string.Equals(i.Id, id, StringComparison.OrdinalIgnoreCase)) || _director.DmxGroupViewModel.GroupIdExists(id);
    private void SuggestName()
    {
        if (SelectedType == null) return;
        // The suggestion replaces ObjectId only when the field is empty or still holds the
        // previous suggestion. For example, if "Light1" was suggested and the user typed "Spot",
        // switching to Sensor leaves "Spot" unchanged.
        var automatic = string.IsNullOrEmpty(ObjectId) || ObjectId == _suggestion;
        // The scope keeps separate naming sequences per type, with DMX groups in their own scope;
        // Create passes the same key to Remember.
        var scope = IsDmxGroup ? "Object:DmxGroup" : $"Object:{SelectedType.Value}";
        _suggestion = _channel is null
            ? _director.CreationNames.Suggest(scope, IsDmxGroup ? "DmxGroup" : SelectedType.DefaultId, IdExists)
            : _director.CreationNames.SuggestForChannel(
                scope,
                NameHelper.GetEnumAsObjectName(SelectedType.Value),
                _channel.ExternalObjectName,
                IdExists);
        if (automatic) ObjectId = _suggestion;
    }
    public string? Validate()
    {
        // The room captured at construction must still be current, and editing must be enabled.
        if (_room == null || !ReferenceEquals(_director.CurrentRoom, _room) || !_director.ResourceEditEnabled || !_director.ProjectContentEditingEnabled) return "This project cannot be edited right now.";
        if (SelectedType == null) return "Choose an object type.";
        if (!Validator.ValidateIdentifier(ObjectId, out var error)) return error;
        if (IdExists(ObjectId)) return "Cannot create, the Object ID already exists.";
        if (!Groups.Contains(SelectedGroup) || !Subgroups.Contains(SelectedSubgroup)) return "Choose a valid Group and Subgroup.";
        if (IsLight && !LightTypes.Contains(LightType)) return "Choose a light type.";
        if (IsSmartObject && !SmartTypes.Contains(SmartType)) return "Choose a Smart Object type.";
        // The channel is checked again here because it may have been removed or retyped while the
        // dialog was open.
        if (_channel != null && !_director.DeviceViewModel.ChannelCollection.Contains(_channel)) return "This device channel is no longer available.";
        if (_channel != null && (_channel.ResourceType != SelectedType.Value
            || IsLight && _channel.LightType != LightType
            || IsSmartObject && _channel.ExternalObjectType != SmartType))
            return "The device channel type has changed. Close this dialog and try again.";
        return null;
    }
    public ObjectModel Create()
    {
        if (Validate() is { } error) throw new InvalidOperationException(error);
        ObjectModel created;
        // The new object is created, grouped and bound to its channel inside the tracker's
        // DeferRefresh scope, which ends when the using block disposes it.
        using (_director.OrganizationTracker.DeferRefresh())
        {
            created = SelectedType!.Value switch
            {
                ResourceType.Input => _director.InputViewModel.NewItem(ObjectId),
                ResourceType.Output => _director.OutputViewModel.NewItem(ObjectId),
                ResourceType.Light when IsDmxGroup => _director.DmxGroupViewModel.NewItem(ObjectId, LightType),
                ResourceType.Light => _director.LightViewModel.NewItem(LightType, ObjectId),
                ResourceType.Actuator => _director.ControlObjectViewModel.NewItem(ObjectId),
                ResourceType.RfidReader => _director.RfidViewModel.NewItem(ObjectId),
                ResourceType.Sensor => _director.SensorViewModel.NewItem(ObjectId),
                ResourceType.TextInput => _director.TextInputViewModel.NewItem(ObjectId),
                ResourceType.SmartObject => _director.ExternalObjectViewModel.NewItem(SmartType, ObjectId),
                ResourceType.InternalObject => _director.InternalObjectViewModel.NewItem(InternalObjectType.Variable, ObjectId),
                _ => throw new InvalidOperationException("Choose an object type.")
            };
            // The root group and the sentinel subgroup are both stored as null.
            created.Group = ReferenceEquals(SelectedGroup, _director.RoomOverviewViewModel.Root) ? null : SelectedGroup.Id;
            created.Subgroup = ReferenceEquals(SelectedSubgroup, _general) ? null : SelectedSubgroup.Id;
            _channel?.MakeObjectAssignment(created);
        }
        // Runs only after creation succeeded, so a failed Create records nothing.
        _director.CreationNames.Remember(IsDmxGroup ? "Object:DmxGroup" : $"Object:{SelectedType!.Value}", created.Id);
        return created;
    }
    /// <summary>
    /// Raises one PropertyChanged event per name, in order.
    /// </summary>
    private void Notify(params string[] names) { foreach (var n in names) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n)); }
}
