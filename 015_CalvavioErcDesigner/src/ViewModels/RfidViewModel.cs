/*
 * Holds the RFID reader models and the RFID token list of the current room. SetRoom fills both
 * from the room configuration, SaveRoom writes them back, and CloseRoom empties them. SetRoom
 * appends to the current contents, so CloseRoom has to run before another room is loaded. The
 * collection instances never change, so listeners subscribe once and stay valid across rooms.
 */
using System.Collections.ObjectModel;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;


namespace Calvavio.ErcDesigner.ViewModels;


public class RfidViewModel : ResourceViewModelBase
{
    private readonly ObservableCollection<RfidModel> _itemCollection = [];
    private readonly ObservableCollection<TokenModel> _rfidTokenList = [];
    private TokenModel? _selectedToken;


    public ObservableCollection<RfidModel> ItemCollection => _itemCollection;


    public ObservableCollection<TokenModel> RfidTokenList => _rfidTokenList;

    public TokenModel? SelectedToken
    {
        get => _selectedToken;
        set
        {
            // Assigning the same token again raises no notification.
            if (_selectedToken == value) return;
            _selectedToken = value;
            NotifyPropertyChanged(nameof(SelectedToken));
        }
    }

    public override ResourceType ResourceType => ResourceType.RfidReader;
    public override string ResourceCollectionName => "RFID Readers";

    public override void SetRoom(RoomModel room)
    {
        // Each reader's DeviceChannel comes from the director, which is given the configured
        // device, channel, reader id and the reader resource type.
        foreach (var cfgRfid in room.ResourceConfiguration.Rfids)
            _itemCollection.Add(new RfidModel
            {
                Id = cfgRfid.Id,
                Group = cfgRfid.Group,
                Subgroup = cfgRfid.Subgroup,
                DeviceChannel = RoomDirector.Instance.LinkDeviceChannel(cfgRfid.DeviceId, cfgRfid.ChannelId, cfgRfid.Id, ResourceType.RfidReader)
            });

        // The attribute Name becomes the token text and its Value becomes the display Name;
        // SaveRoom maps them back the other way.
        foreach (var t in room.LogicConfiguration.RfidTokens)
            _rfidTokenList.Add(new TokenModel(t.Name) { Name = t.Value });
    }

    public override void CloseRoom()
    {
        _itemCollection.ClearOneByOne();
        _rfidTokenList.Clear();
        // Cleared so no token from the closed room stays selected.
        SelectedToken = null;
    }

    public override void SaveRoom(RoomModel currentRoom)
    {
        var rfidList = new List<CfgRfid>();
        var rfidTokenList = new List<CfgAttribute>();

        // A reader with no DeviceChannel is saved with a null DeviceId and ChannelId 0.
        foreach (var resourceItem in _itemCollection)
            rfidList.Add(new CfgRfid
            {
                Id = resourceItem.Id,
                Group = resourceItem.Group,
                Subgroup = resourceItem.Subgroup,
                DeviceId = resourceItem.DeviceChannel?.Device?.Id,
                ChannelId = resourceItem.DeviceChannel?.Id ?? 0
            }
            );

        foreach (var token in _rfidTokenList)
            rfidTokenList.Add(new CfgAttribute
            {
                Name = token.Token,
                Value = token.Name?.ToString()
            });

        // Both arrays replace the earlier configuration whole, so removed readers and tokens drop
        // out of the saved room.
        currentRoom.ResourceConfiguration.Rfids = [.. rfidList];
        currentRoom.LogicConfiguration.RfidTokens = [.. rfidTokenList];

    }


    /// <summary>
    /// Add new RFID model
    /// </summary>
    public RfidModel NewItem(string objectId)
    {
        // The id comes from the director's CreateNewObjectId, given the requested objectId.
        var newItem = new RfidModel
        {
            Id = RoomDirector.Instance.CreateNewObjectId(objectId)
        };
        _itemCollection.Add(newItem);

        return newItem;
    }

    public void DeleteItem(RfidModel item) => _itemCollection.Remove(item);


}
