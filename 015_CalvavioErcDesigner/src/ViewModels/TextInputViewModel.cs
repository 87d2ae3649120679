/*
 * Keeps the room's text inputs as editable models. SetRoom builds one model for each configured
 * input and links its device channel. SaveRoom writes the collection back as a fresh array that
 * replaces the room's list. Only the Id, group, subgroup and device link are carried in either
 * direction.
 */
using System.Collections.ObjectModel;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Services;

namespace Calvavio.ErcDesigner.ViewModels;

public class TextInputViewModel : ResourceViewModelBase
{
    public ObservableCollection<TextInputModel> ItemCollection => _itemCollection;

    public override string ResourceCollectionName => "Text Inputs";
    public override ResourceType ResourceType => ResourceType.TextInput;

    public override void SetRoom(RoomModel room)
    {
        foreach (var cfg in room.ResourceConfiguration.TextInputs)
        {
            _itemCollection.Add(new TextInputModel
            {
                Id = cfg.Id,
                Group = cfg.Group,
                Subgroup = cfg.Subgroup,
                DeviceChannel = RoomDirector.Instance.LinkDeviceChannel(cfg.DeviceId, cfg.ChannelId, cfg.Id, ResourceType.TextInput),
            });
        }
    }

    public override void CloseRoom()
    {
        ObservableCollectionHelper.ClearOneByOne(_itemCollection);
    }

    public override void SaveRoom(RoomModel currentRoom)
    {
        var inputs = new List<CfgTextInput>();
        foreach (var itemModel in _itemCollection)
        {
            inputs.Add(new CfgTextInput
            {
                Id = itemModel.Id,
                Group = itemModel.Group,
                Subgroup = itemModel.Subgroup,
                DeviceId = itemModel.DeviceChannel?.Device?.Id,
                ChannelId = itemModel.DeviceChannel?.Id ?? 0,
            });
        }

        currentRoom.ResourceConfiguration.TextInputs = inputs.ToArray();
    }

    /// <summary>
    /// Uses the given id exactly as passed, without the CreateNewObjectId call that the sensor list
    /// makes, and sets up no device link.
    /// </summary>
    public TextInputModel NewItem(string objectId)
    {
        var textInput = new TextInputModel { Id = objectId };
        _itemCollection.Add(textInput);
        return textInput;
    }

    public void DeleteItem(TextInputModel item)
    {
        _itemCollection.Remove(item);
    }

    private readonly ObservableCollection<TextInputModel> _itemCollection = new();
}
