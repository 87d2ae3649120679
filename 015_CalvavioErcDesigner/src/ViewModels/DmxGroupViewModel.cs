/*
 * Loads a room's DMX groups into ItemCollection, keeps each group registered with the light view
 * model, and writes groups and their default light settings back into the room configuration.
 * SetRoom checks each configured group's object id and light type, skips invalid or duplicate
 * entries with a warning, reads reset and start settings from the room's default commands, and
 * resolves member references against the device view model's channels. SaveRoom rebuilds the group
 * list and appends one default command for each group's reset and start settings. Throughout
 * editing, the view model listens to the device channel collection so that removed channels also
 * leave every group's member list.
 */
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Helpers;
using Serilog;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Calvavio.ErcDesigner.ViewModels;

public sealed class DmxGroupViewModel : INotifyPropertyChanged
{
    private readonly DeviceViewModel _deviceViewModel;
    private readonly LightViewModel _lightViewModel;
    private DmxGroupModel _selectedItem;

    public DmxGroupViewModel(DeviceViewModel deviceViewModel, LightViewModel lightViewModel)
    {
        _deviceViewModel = deviceViewModel;
        _lightViewModel = lightViewModel;
        // This subscription is what removes deleted device channels from group members; it stays
        // attached for the lifetime of the device view model's collection.
        _deviceViewModel.ChannelCollection.CollectionChanged += DeviceChannels_CollectionChanged;
    }

    public event PropertyChangedEventHandler PropertyChanged;
    public ObservableCollection<DmxGroupModel> ItemCollection { get; } = [];

    public DmxGroupModel SelectedItem
    {
        get => _selectedItem;
        set
        {
            // Compares by reference, so assigning the same instance raises no notification.
            if (!ReferenceEquals(_selectedItem, value))
            {
                _selectedItem = value;
                NotifyPropertyChanged();
            }
        }
    }

    public void SetRoom(RoomModel room)
    {
        // Case-insensitive, so "Group1" and "group1" in the same room count as duplicates.
        HashSet<string> groupIds = new(StringComparer.OrdinalIgnoreCase);
        foreach (CfgDmxGroup configuration in room.ResourceConfiguration.DmxGroups ?? [])
        {
            if (configuration == null)
            {
                Log.Warning("Ignoring missing DMX group configuration entry.");
                continue;
            }

            string objectId = configuration.EffectiveObjectId;
            // The id is reserved in groupIds before the room-wide check, so the first occurrence
            // wins and later entries with the same id are skipped. When the identifier check gives
            // no error text, the warning reports a duplicate.
            if (!Validator.ValidateIdentifier(objectId, out string identifierError) ||
                !groupIds.Add(objectId) || RoomDirector.Instance.ObjectIdExists(objectId))
            {
                Log.Warning("Ignoring DMX group with invalid or duplicate Object ID. ObjectId: {ObjectId}, Error: {Error}",
                    objectId, string.IsNullOrEmpty(identifierError) ? "Duplicate Object ID" : identifierError);
                continue;
            }

            if (!IsValidGroupType(configuration.LightType))
            {
                Log.Warning("Ignoring DMX group with invalid Light type. ObjectId: {ObjectId}, LightType: {LightType}",
                    objectId, configuration.LightType);
                continue;
            }

            AttributeModel[] resetSettings = GetDefaultAttributes(room.LogicConfiguration.ResetDefaults.Commands, objectId);
            AttributeModel[] startSettings = GetDefaultAttributes(room.LogicConfiguration.StartDefaults.Commands, objectId);
            // A light entry with the same id, no device id and channel 0 holds settings for the
            // group as a whole; its Monitor flag is combined by OR with the group's own flag.
            CfgLight communicationConfiguration = room.ResourceConfiguration.Lights.FirstOrDefault(light => light.Id == objectId &&
                string.IsNullOrWhiteSpace(light.DeviceId) && light.ChannelId == 0);
            DmxGroupModel group = new(objectId, configuration.LightType, resetSettings, startSettings)
            {
                Monitor = configuration.Monitor || (communicationConfiguration?.Monitor ?? false),
                Group = configuration.Group,
                Subgroup = configuration.Subgroup,
            };

            // Null references and references that do not match any current device channel are
            // dropped; ResolveChannel logs a warning for each missing channel.
            DeviceChannelModel[] members = (configuration.MemberChannels ?? [])
                .Where(reference => reference != null)
                .Select(ResolveChannel)
                .Where(channel => channel != null)
                .ToArray();
            group.SetMemberChannels(members);

            ItemCollection.Add(group);
            _lightViewModel.AddDmxGroup(group);
        }
    }

    public void SaveRoom(RoomModel room)
    {
        // Replaces the whole DmxGroups list, so groups deleted from ItemCollection are gone from
        // the configuration. Members are stored as device id plus channel id, the same pair
        // ResolveChannel matches on when loading.
        room.ResourceConfiguration.DmxGroups = [.. ItemCollection.Select(group => new CfgDmxGroup
        {
            ObjectId = group.Id,
            Group = group.Group,
            Subgroup = group.Subgroup,
            LightType = group.LightType,
            Monitor = group.Monitor,
            MemberChannels = [.. group.MemberChannels.Select(channel => new CfgDmxGroupMemberChannel
            {
                DeviceId = channel.Device.Id,
                ChannelId = channel.Id,
            })],
        })];

        // Commands are appended to the existing reset and start lists; nothing here removes
        // earlier commands for the same object id.
        foreach (DmxGroupModel group in ItemCollection)
        {
            SaveDefault(room.LogicConfiguration.ResetDefaults.Commands, group.Id, group.LightType, group.ResetSettings);
            SaveDefault(room.LogicConfiguration.StartDefaults.Commands, group.Id, group.LightType, group.StartSettings);
        }
    }

    public void CloseRoom()
    {
        SelectedItem = null;
        // Iterates over a snapshot so that unregistering from the light view model happens on each
        // group before ItemCollection is cleared.
        foreach (DmxGroupModel group in ItemCollection.ToArray()) { _lightViewModel.RemoveDmxGroup(group); }
        ItemCollection.ClearOneByOne();
    }

    public DmxGroupModel NewItem(string objectId, LightType lightType)
    {
        // The id is not checked here; CreateNewGroupId and GroupIdExists let callers choose a free
        // one first. New groups start with monitoring on.
        DmxGroupModel group = new(objectId, lightType)
        {
            Monitor = true,
        };

        ItemCollection.Add(group);
        _lightViewModel.AddDmxGroup(group);
        SelectedItem = group;
        _lightViewModel.SelectedItem = group;
        return group;
    }

    public string CreateNewGroupId() => CreateUniqueId("DmxGroup");

    public void DeleteItem(DmxGroupModel group)
    {
        if (group == null) { return; }

        ItemCollection.Remove(group);
        _lightViewModel.RemoveDmxGroup(group);
        // After deleting the selected group, the first remaining group is selected, or null when
        // none are left.
        if (ReferenceEquals(SelectedItem, group)) { SelectedItem = ItemCollection.FirstOrDefault(); }
    }

    /// <summary>
    /// Pass the group being renamed as except so that its own current id does not count as a clash.
    /// </summary>
    public bool GroupIdExists(string id, DmxGroupModel except = null) =>
        ItemCollection.Any(group => !ReferenceEquals(group, except) && string.Equals(group.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Renames a group and updates the references to it in the room.
    /// </summary>
    public void Rename(DmxGroupModel group, string newId)
    {
        if (group == null) { return; }

        RoomDirector.Instance.RenameObjectAndReferences(group, newId);
    }

    /// <summary>
    /// Matches on device id and channel id and returns the first hit, or null when nothing matches.
    /// </summary>
    private DeviceChannelModel ResolveChannel(CfgDmxGroupMemberChannel reference)
    {
        DeviceChannelModel channel = _deviceViewModel.ChannelCollection
            .FirstOrDefault(candidate => candidate.Device.Id == reference.DeviceId && candidate.Id == reference.ChannelId);
        if (channel == null)
        {
            Log.Warning("DMX group member channel was not found. DeviceId: {DeviceId}, ChannelId: {ChannelId}",
                reference.DeviceId, reference.ChannelId);
        }

        return channel;
    }

    private void DeviceChannels_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        // Only Remove and Reset affect memberships: Remove takes each removed channel out of every
        // group, and Reset empties all member lists. Other actions leave members unchanged.
        if (e.Action == NotifyCollectionChangedAction.Remove && e.OldItems != null)
        {
            foreach (DeviceChannelModel channel in e.OldItems)
            {
                foreach (DmxGroupModel group in ItemCollection) { group.MemberChannels.Remove(channel); }
            }
        }
        else if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            foreach (DmxGroupModel group in ItemCollection) { group.MemberChannels.Clear(); }
        }
    }

    private string CreateUniqueId(string baseId)
    {
        // Tries the base id first, then appends numbers starting at 2. Example: if "DmxGroup" and
        // "DmxGroup2" are taken, it returns "DmxGroup3". Ids are checked against both the groups
        // and every object in the room.
        string id = baseId;
        int suffix = 2;
        while (GroupIdExists(id) || RoomDirector.Instance.ObjectIdExists(id)) { id = $"{baseId}{suffix++}"; }
        return id;
    }

    /// <summary>
    /// Uses the first command whose object id matches and returns null when there is no such
    /// command or it has no attributes. Each stored value is converted back to an object using its
    /// saved DataType.
    /// </summary>
    private static AttributeModel[] GetDefaultAttributes(IEnumerable<CfgCommand> commands, string objectId) =>
        commands.FirstOrDefault(command => command.ObjectId == objectId)?.Attributes?
        .Select(attribute => new AttributeModel { Attribute = attribute.Name, Value = attribute.Value.ToObject(attribute.DataType) })
        .ToArray();

    private static void SaveDefault(ICollection<CfgCommand> commands, string objectId, LightType lightType, LightSettingsModel settings)
    {
        // A group without settings produces no command at all.
        if (settings == null) { return; }

        commands.Add(new CfgCommand
        {
            ObjectId = objectId,
            CommandType = CommandType.SET_DMX_LIGHT_ATTRIBUTES,
            Attributes = [.. settings.GetAttributes(lightType).Select(attribute => new CfgAttribute
            {
                Name = attribute.Attribute,
                Value = attribute.Value.ToStringAndType(out DataType type),
                DataType = type,
            })],
        });
    }

    private static bool IsValidGroupType(LightType lightType)
    {
        try
        {
            // Validity is tested by whether the compatibility lookup throws ArgumentException, so
            // this accepts exactly the types the channel view model's constructor accepts.
            _ = DmxGroupChannelsViewModel.GetCompatibleMemberTypes(lightType);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private void NotifyPropertyChanged([CallerMemberName] string propertyName = "") =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
