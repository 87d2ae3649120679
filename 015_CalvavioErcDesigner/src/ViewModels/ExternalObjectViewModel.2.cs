/*
 * Manages a room's smart (external) objects. SetRoom builds a model from each configured entry and
 * links its device channel through RoomDirector; SaveRoom turns the models back into configuration
 * entries; NewItem and DeleteItem edit the collection in between. The AvailableChannels filter
 * offers only smart channels whose object type matches the selected object, and, when the
 * ShowUnassignedChannelsOnly preference is set, only those that are free or already assigned to
 * it.
 */
using System.Collections.ObjectModel;
using System.Linq;

using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;

namespace Calvavio.ErcDesigner.ViewModels;

public class ExternalObjectViewModel : ResourceViewModelBase
{
    private readonly ObservableCollection<ExternalObjectModel> _itemCollection = [];
    public ObservableCollection<ExternalObjectModel> ItemCollection => _itemCollection;

    public override ResourceType ResourceType => ResourceType.Smart;

    public override string ResourceCollectionName => "Smart Objects";

    protected override void SetupFilter()
    {
        // With nothing selected the filter hides every channel.
        AvailableChannels.Filter = item =>
        {
            var result = false;
            if (SelectedItem != null)
            {
                var eoItem = SelectedItem as ExternalObjectModel;
                if (item is DeviceChannelModel channel && channel.ResourceType == ResourceType && channel.ExternalObjectType == eoItem.ObjectType)
                {
                    // A channel passes if it is unassigned, is assigned to this object, or the
                    // preference to show unassigned channels only is off.
                    result = (string.IsNullOrEmpty(channel.AssignedObjectId) || channel.AssignedObjectId == eoItem.Id || !RoomDirector.Instance.Preferences.ShowUnassignedChannelsOnly);
                }
            }

            return result;
        };
    }

    public override void SetRoom(RoomModel room)
    {
        // Entering external objects from config
        foreach(var cfg in room.ResourceConfiguration.ExternalObjects)
        {
            _itemCollection.Add(new ExternalObjectModel(cfg.ObjectType)
            {
                Id = cfg.Id, 
                Group = cfg.Group,
                Subgroup = cfg.Subgroup,
                DeviceChannel = RoomDirector.Instance.LinkDeviceChannel(cfg.DeviceId, cfg.ChannelId, cfg.Id, ResourceType.Smart, cfg.ObjectType),
            });
        }
    }

    public override void CloseRoom()
    {
        _itemCollection.ClearOneByOne();
    }

    public override void SaveRoom(RoomModel currentRoom)
    {
        var itemConfigCollection = new System.Collections.Generic.List<CfgExternalObject>();
        foreach (var item in _itemCollection)
        {
            // An object without a linked channel or device is saved with a null DeviceId and
            // ChannelId 0.
            itemConfigCollection.Add(new CfgExternalObject
            {
                Id = item.Id,
                Group = item.Group,
                Subgroup = item.Subgroup,
                ObjectType = item.ObjectType,
                DeviceId = item.DeviceChannel?.Device?.Id,
                ChannelId = item.DeviceChannel?.Id ?? 0,
            });
        }

        currentRoom.ResourceConfiguration.ExternalObjects = itemConfigCollection.ToArray();
    }

    /// <summary>
    /// Creates the model with only its type and id set, appends it, and returns the same instance
    /// that now sits in ItemCollection.
    /// </summary>
    public ExternalObjectModel NewItem(SmartObjectType eoType, string objectId)
    {
        var eoItem = new ExternalObjectModel(eoType) { Id = objectId };
        _itemCollection.Add(eoItem);

        return eoItem;
    }

    public void DeleteItem(ExternalObjectModel item)
    {
        _itemCollection.Remove(item);
    }
}
