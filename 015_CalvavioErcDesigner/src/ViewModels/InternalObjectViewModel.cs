/*
 * Keeps the room's internal objects as an editable observable list. SetRoom copies each configured
 * object into a model, NewItem and DeleteItem edit the list, and SaveRoom writes the list back as
 * new config entries. CloseRoom empties the list between rooms. Only Id, Group, Subgroup and
 * ObjectType are copied in either direction, so the list and the configuration share no objects.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;

namespace Calvavio.ErcDesigner.ViewModels
{
    public class InternalObjectViewModel : ResourceViewModelBase
    {
        #region Fields

        private readonly ObservableCollection<InternalObjectModel> _itemCollection = [ ];

        #endregion Fields

        #region Properties

        public ObservableCollection<InternalObjectModel> ItemCollection => _itemCollection;

        public override string ResourceCollectionName => "Variables";
        public override ResourceType ResourceType => ResourceType.InternalObject;

        #endregion Properties

        #region Methods

        /// <summary>
        /// Adds to whatever the list already holds, so it shows only this room's entries when
        /// CloseRoom ran first. Each config entry becomes a separate model.
        /// </summary>
        public override void SetRoom(RoomModel room)
        {
            foreach (CfgInternalObject internalObject in room.ResourceConfiguration.InternalObjects)
            {
                _itemCollection.Add(new InternalObjectModel
                {
                    Id = internalObject.Id,
                    Group = internalObject.Group,
                    Subgroup = internalObject.Subgroup,
                    ObjectType = internalObject.ObjectType,
                });
            }
        }


        public override void CloseRoom()
        {
            // Empties the list so the next SetRoom starts from nothing.
            ObservableCollectionHelper.ClearOneByOne(_itemCollection);
        }

        public override void SaveRoom(RoomModel currentRoom) 
        {
            List<CfgInternalObject> internalObjects = [ ];
            foreach (InternalObjectModel model in _itemCollection)
            {
                internalObjects.Add(new CfgInternalObject
                {
                    Id = model.Id,
                    Group = model.Group,
                    Subgroup = model.Subgroup,
                    ObjectType = model.ObjectType,
                });
            }
            // Replaces the room's array outright, so objects deleted in the editor are absent from
            // the saved configuration, and the saved order follows the list.
            currentRoom.ResourceConfiguration.InternalObjects = [ ..internalObjects ];
        }

        /// <summary>
        /// Group and Subgroup stay unset on a new item. The caller supplies the id, and the id is
        /// not checked against existing items.
        /// </summary>
        public InternalObjectModel NewItem(InternalObjectType objType, string objectId)
        {
            InternalObjectModel item = new()
            {
                Id = objectId,
                ObjectType = objType
            };
            _itemCollection.Add(item);
            return item;
        }

        public void DeleteItem(InternalObjectModel item)
        {
            _itemCollection.Remove(item);
        }

        #endregion Methods
    }
}
