/*
 * Keeps the room's inputs in an observable list. SetRoom copies each configured input and links it
 * to its device channel through RoomDirector, SaveRoom replaces the configuration's Inputs array
 * from the list, and CloseRoom empties it. SetRoom adds without clearing, so CloseRoom must run
 * before another room is loaded.
 */
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcDesigner.DataModels;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Calvavio.ErcDesigner.ViewModels
{
    public class InputViewModel : ResourceViewModelBase
    {
        private readonly ObservableCollection<InputModel> _itemCollection = new ObservableCollection<InputModel>();
        public ObservableCollection<InputModel> ItemCollection { get { return _itemCollection; } }

        public override Calvavio.ErcBasics.Types.ResourceType ResourceType { get { return Calvavio.ErcBasics.Types.ResourceType.Input; } }
        public override string ResourceCollectionName { get { return "Inputs"; } }

        public override void SetRoom(RoomModel room)
        {
            foreach (var input in room.ResourceConfiguration.Inputs)
            {
                // Every input is linked with a null object type, unlike smart objects, which pass
                // their object type.
                _itemCollection.Add(new InputModel
                {
                    Id = input.Id,
                    Group = input.Group,
                    Subgroup = input.Subgroup,
                    DeviceChannel = RoomDirector.Instance.LinkDeviceChannel(input.DeviceId, input.ChannelId, input.Id, Calvavio.ErcBasics.Types.ResourceType.Input, null),
                    Invert = input.Invert
                });
            }
        }

        public override void CloseRoom()
        {
            _itemCollection.ClearOneByOne();
        }

        public override void SaveRoom(RoomModel currentRoom)
        {
            List<Calvavio.ErcBasics.Config.CfgInputOutput> inputs = new List<Calvavio.ErcBasics.Config.CfgInputOutput>();
            foreach (var item in _itemCollection)
            {
                // An input without a channel is saved with a null DeviceId and ChannelId 0.
                inputs.Add(new Calvavio.ErcBasics.Config.CfgInputOutput
                {
                    Id = item.Id,
                    Group = item.Group,
                    Subgroup = item.Subgroup,
                    DeviceId = item.DeviceChannel?.Device?.Id,
                    ChannelId = item.DeviceChannel?.Id ?? 0,
                    Invert = item.Invert
                });
            }
            currentRoom.ResourceConfiguration.Inputs = inputs.ToArray();
        }

        public InputModel NewItem(string objectId)
        {
            // The stored Id is whatever CreateNewObjectId returns for objectId, whereas
            // ExternalObjectViewModel.NewItem keeps its id as given.
            var newItem = new InputModel
            {
                Id = RoomDirector.Instance.CreateNewObjectId(objectId),
            };
            _itemCollection.Add(newItem);
            return newItem;
        }

        public void DeleteItem(InputModel item)
        {
            // Removing an input that is not in the list does nothing, and the device channel link
            // is not touched here.
            _itemCollection.Remove(item);
        }
    }
}
