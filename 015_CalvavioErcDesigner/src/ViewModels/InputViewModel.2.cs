/*
 * Keeps the input resources of the open room. SetRoom turns each configured input into a model
 * whose device channel link comes from RoomDirector. SaveRoom turns the models back into
 * configuration entries and replaces the room's whole input array. NewItem and DeleteItem change
 * only the in-memory list until the next save.
 */
using System.Collections.ObjectModel;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.CoreConnection;
using Calvavio.ErcDesigner.DataModels;

namespace Calvavio.ErcDesigner.ViewModels;
public class InputViewModel : ResourceViewModelBase
{
    private readonly ObservableCollection<InputModel> _itemCollection = [];
    public ObservableCollection<InputModel> ItemCollection => _itemCollection;
    public override ResourceType ResourceType => ResourceType.Input;

    public override string ResourceCollectionName => "Inputs";

    public override void SetRoom(RoomModel room)
    {
        foreach (var cfg in room.ResourceConfiguration.Inputs)
        {
            // The device channel is resolved through RoomDirector from the device id, the channel
            // id, the input id and the Input type, and the result is stored on the model.
            _itemCollection.Add(new() 
            {
                Id = cfg.Id, 
                Group = cfg.Group, 
                Subgroup = cfg.Subgroup, 
                DeviceChannel = RoomDirector.Instance.LinkDeviceChannel(cfg.DeviceId, cfg.ChannelId, cfg.Id, ResourceType.Input), 
                Invert = cfg.Invert 
            });
        }
    }

    public override void CloseRoom()
    {
        _itemCollection.ClearOneByOne();
    }

    public override void SaveRoom(RoomModel currentRoom)
    {
        List<CfgInputOutput> cfg = [];
        foreach (var item in _itemCollection)
        {
            // An input with no channel or device is saved with a null device id and channel 0.
            cfg.Add(new()
            {
                Id = item.Id,
                Group = item.Group,
                Subgroup = item.Subgroup,
                DeviceId = item.DeviceChannel?.Device?.Id,
                ChannelId = item.DeviceChannel?.Id ?? 0,
                Invert = item.Invert
            });
        }

        currentRoom.ResourceConfiguration.Inputs = [.. cfg];
    }

    public InputModel NewItem(string objectId)
    {
        // The requested id is passed through RoomDirector, which produces the id the new input
        // actually gets.
        var newItem = new InputModel() { Id = RoomDirector.Instance.CreateNewObjectId(objectId) };
        _itemCollection.Add(newItem);
        return newItem;
    }

    public void DeleteItem(InputModel item)
    {
        _itemCollection.Remove(item);
    }
}
