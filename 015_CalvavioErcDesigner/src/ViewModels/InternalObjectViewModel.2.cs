/*
 * Keeps the internal objects of the open room, shown under the name Variables. SetRoom copies each
 * configured object's id, group, subgroup and type into a model. SaveRoom writes the same four
 * fields back and replaces the room's internal object array. NewItem adds an object of a given
 * type under a given id.
 */
using System.Collections.ObjectModel;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;

namespace Calvavio.ErcDesigner.ViewModels;
public class InternalObjectViewModel : ResourceViewModelBase
{
    private readonly ObservableCollection<InternalObjectModel> _itemCollection = [];
    public ObservableCollection<InternalObjectModel> ItemCollection => _itemCollection;
    public override string ResourceCollectionName => "Variables";
    public override ResourceType ResourceType => ResourceType.InternalObject;

    public override void SetRoom(RoomModel room)
    {
        foreach (var cfg in room.ResourceConfiguration.InternalObjects)
        {
            _itemCollection.Add(new()
            {
                Id = cfg.Id,
                Group = cfg.Group,
                Subgroup = cfg.Subgroup,
                ObjectType = cfg.ObjectType
            });
        }
    }

    public override void CloseRoom()
    {
        _itemCollection.ClearOneByOne();
    }

    public override void SaveRoom(RoomModel currentRoom)
    {
        List<CfgInternalObject> cfg = [];

        foreach(var item in _itemCollection)
        {
            cfg.Add(new()
            {
                Id = item.Id,
                Group = item.Group,
                Subgroup = item.Subgroup,
                ObjectType = item.ObjectType
            });
        }

        // The array is rebuilt from the list, so deleted objects drop out of the room on save.
        currentRoom.ResourceConfiguration.InternalObjects = [.. cfg];
    }

    public InternalObjectModel NewItem(InternalObjectType objType, string objectId)
    {
        // Unlike inputs, the id is used exactly as passed, without going through RoomDirector, so
        // the caller decides whether it is unique.
        var newItem = new InternalObjectModel() { Id = objectId, ObjectType = objType };
        _itemCollection.Add(newItem);
        return newItem;
    }

    public void DeleteItem(InternalObjectModel item)
    {
        _itemCollection.Remove(item);
    }
}
