/*
 * Holds the editable list of a room's outputs. SetRoom fills the observable collection from the
 * room's configuration and links each entry to a device channel through RoomDirector. NewItem and
 * DeleteItem edit the list, SaveRoom writes it back, and CloseRoom empties it. SetRoom only adds,
 * so CloseRoom has to run before another room is loaded or the old entries stay mixed in.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;

namespace Calvavio.ErcDesigner.ViewModels
{
    public class OutputViewModel : ResourceViewModelBase
    {
        //ItemList
        private readonly ObservableCollection<OutputModel> _itemCollection = new ObservableCollection<OutputModel>();
        /// <summary>
        /// Only a getter over a readonly field, so bindings keep the same collection instance for
        /// the view model's lifetime.
        /// </summary>
        public ObservableCollection<OutputModel> ItemCollection { get => _itemCollection; }

        public override ResourceType ResourceType => ResourceType.Output;
        public override string ResourceCollectionName => "Outputs";

        #region Interface methods
        public override void SetRoom(RoomModel room)
        {
            foreach (CfgInputOutput item in room.ResourceConfiguration.Outputs)
                _itemCollection.Add(new OutputModel
                {
                    Id = item.Id,
                    Group = item.Group,
                    Subgroup = item.Subgroup,
                    DeviceChannel = RoomDirector.Instance.LinkDeviceChannel(item.DeviceId, item.ChannelId, item.Id, ResourceType.Output),
                    Invert = item.Invert,
                });
        }

        public override void CloseRoom()
        {
            ObservableCollectionHelper.ClearOneByOne(_itemCollection);
        }

        public override void SaveRoom(RoomModel currentRoom)
        {
            List<CfgInputOutput> itemList = [];

            foreach (OutputModel item in _itemCollection)
            {
                itemList.Add(new CfgInputOutput()
                {
                    Id = item.Id,
                    Group = item.Group,
                    Subgroup = item.Subgroup,
                    DeviceId = item.DeviceChannel?.Device?.Id,
                    ChannelId = item.DeviceChannel?.Id ?? 0,
                    Invert = item.Invert,
                });
            }

            // Replaces the room's Outputs outright with the collection's current contents and
            // order. Nothing from the earlier configuration is merged.
            currentRoom.ResourceConfiguration.Outputs = [.. itemList];
        }
        #endregion

        public OutputModel NewItem(string objectId)
        {
            // Only Id is set here; other fields keep their defaults, and no check for a duplicate
            // Id is made.
            OutputModel item = new OutputModel
            {
                Id = objectId,
            };
            _itemCollection.Add(item);
            return item;
        }

        public void DeleteItem(OutputModel item)
        {
            // Removing an item that is not in the collection leaves it unchanged.
            _itemCollection.Remove(item);
        }
    }
}
