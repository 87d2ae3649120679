/*
 * Keeps the room's smart objects in one observable list, which SetRoom fills from the resource
 * configuration and logic defaults and SaveRoom writes back. While loading, RoomDirector links
 * each object to a device channel, except virtual IO and scene controllers. The channel view is
 * filtered to match the selected object. Objects with scene defaults carry scene ids read from the
 * room's default command lists, but saving appends Scene commands only for the reset and start
 * defaults. SetRoom adds to the list without clearing it, and CloseRoom empties it.
 */
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcDesigner.DataModels;
using System.Collections.ObjectModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;

namespace Calvavio.ErcDesigner.ViewModels
{
    // ExternalObject = "Smart Object"
    public class ExternalObjectViewModel : ResourceViewModelBase
    {
        // Use ExternalObject as our ItemCollection (so we don't have to restructure everything else)
        private readonly ObservableCollection<ExternalObjectModel> _itemCollection = new ObservableCollection<ExternalObjectModel>();
        public ObservableCollection<ExternalObjectModel> ItemCollection { get { return _itemCollection; } }

        public override Calvavio.ErcBasics.Types.ResourceType ResourceType { get { return Calvavio.ErcBasics.Types.ResourceType.SmartObject; } }
        public override string ResourceCollectionName { get { return "Smart Objects"; } }

        protected override void SetupFilter()
        {
            // A channel passes only when something is selected, its resource type and smart object
            // type match the selected object, and it is free, already assigned to this object, or
            // the unassigned-only preference is off. With no selection every channel is hidden.
            AvailableChannels.Filter = x =>
            {
                bool ret = false;
                if (SelectedItem != null)
                {
                    var eo = SelectedItem as ExternalObjectModel;
                    var deviceChannel = x as DeviceChannelModel;
                    ret =
                       deviceChannel != null &&
                       deviceChannel.ResourceType == this.ResourceType &&
                       deviceChannel.ExternalObjectType == eo.ObjectType &&
                       (string.IsNullOrEmpty(deviceChannel.AssignedObjectId) || deviceChannel.AssignedObjectId == eo.Id || !RoomDirector.Instance.Preferences.ShowUnassignedChannelsOnly);
                }
                return ret;
            };

        }

        public override void SetRoom(RoomModel room)
        {
            foreach (var configuredExternalObject in room.ResourceConfiguration.ExternalObjects)
            {
                // Virtual IO and scene controllers have no physical channel, so they skip
                // LinkDeviceChannel and keep a null DeviceChannel.
                bool isVirtualIo = configuredExternalObject.ObjectType is Calvavio.ErcBasics.Types.SmartObjectType.VirtualIo
                    or Calvavio.ErcBasics.Types.SmartObjectType.DmxSceneController;
                var eo = new ExternalObjectModel(configuredExternalObject.ObjectType)
                {
                    Id = configuredExternalObject.Id,
                    Group = configuredExternalObject.Group,
                    Subgroup = configuredExternalObject.Subgroup,
                    DeviceChannel = isVirtualIo ? null : RoomDirector.Instance.LinkDeviceChannel(
                        configuredExternalObject.DeviceId,
                        configuredExternalObject.ChannelId,
                        configuredExternalObject.Id,
                        Calvavio.ErcBasics.Types.ResourceType.SmartObject,
                        configuredExternalObject.ObjectType)
                };
                // Each scene id comes from the last matching Scene command in its default list,
                // and a missing or unreadable one leaves Guid.Empty.
                if (eo.HasSceneDefaults)
                {
                    eo.ResetSceneId = ReadScene(room.LogicConfiguration.ResetDefaults, eo.Id);
                    eo.StartSceneId = ReadScene(room.LogicConfiguration.StartDefaults, eo.Id);
                    eo.WorkSceneId = ReadScene(room.LogicConfiguration.WorkLightDefaults, eo.Id);
                    eo.DemoSceneId = ReadScene(room.LogicConfiguration.DemoLightDefaults, eo.Id);
                }
                _itemCollection.Add(eo);
            }
        }

        internal void EnsureDmxSceneController(IEnumerable<string> existingObjectIds)
        {
            // Nothing is added when any item already reports IsDmxSceneController.
            if (_itemCollection.Any(item => item.IsDmxSceneController))
            {
                return;
            }
            // The comparison ignores case, so an existing "dmxscenecontroller" also blocks the
            // base id. Example: with DmxSceneController and DmxSceneController1 taken, the loop
            // tries suffix 1, then settles on DmxSceneController2.
            var usedIds = existingObjectIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var baseId = "DmxSceneController";
            var id = baseId;
            var suffix = 1;
            while (usedIds.Contains(id))
            {
                id = baseId + suffix;
                suffix++;
            }
            NewItem(Calvavio.ErcBasics.Types.SmartObjectType.DmxSceneController, id);
        }

        public override void CloseRoom()
        {
            _itemCollection.ClearOneByOne();
        }

        private static Guid ReadScene(Calvavio.ErcBasics.Config.CfgDefaults defaults, string objectId)
        {
            // Takes the last Scene command whose ObjectId matches, ignoring case, and then that
            // command's first attribute named Scene; any null along the way gives a null value.
            // Example: commands for lamp1 with scene A and then scene B give B.
            var value = defaults?.Commands?.LastOrDefault(command =>
                    command != null &&
                    command.CommandType == Calvavio.ErcBasics.Types.CommandType.Scene &&
                    string.Equals(command.ObjectId, objectId, StringComparison.OrdinalIgnoreCase))
                ?.Attributes?.FirstOrDefault(attribute => attribute?.Name == "Scene")?.Value;
            // A null or non-Guid value maps to Guid.Empty, which AddSceneDefaults and the hint
            // code treat as no scene.
            return Guid.TryParse(value, out var sceneId) ? sceneId : Guid.Empty;
        }

        /// <summary>
        /// Appends to defaults.Commands without removing the entries already there, so defaults and
        /// its Commands must be non-null. Objects whose selected scene is Guid.Empty add nothing.
        /// </summary>
        internal void AddSceneDefaults(Calvavio.ErcBasics.Config.CfgDefaults defaults,
            Func<ExternalObjectModel, Guid> selectScene)
        {
            foreach (var item in _itemCollection.Where(item => item.HasSceneDefaults))
            {
                var sceneId = selectScene(item);
                if (sceneId != Guid.Empty)
                {
                    defaults.Commands.Add(new Calvavio.ErcBasics.Config.CfgCommand
                    {
                        ObjectId = item.Id,
                        CommandType = Calvavio.ErcBasics.Types.CommandType.Scene,
                        Attributes = [
                            new Calvavio.ErcBasics.Config.CfgAttribute
                            {
                                Name = "Scene",
                                Value = sceneId.ToString(),
                                DataType = Calvavio.ErcBasics.Types.DataType.Unknown
                            }]
                    });
                }
            }
        }

        public override void SaveRoom(RoomModel currentRoom)
        {
            var externalObjects = new List<Calvavio.ErcBasics.Config.CfgExternalObject>();
            foreach (var item in _itemCollection)
            {
                externalObjects.Add(new Calvavio.ErcBasics.Config.CfgExternalObject
                {
                    Id = item.Id,
                    Group = item.Group,
                    Subgroup = item.Subgroup,
                    ObjectType = item.ObjectType,
                    DeviceId = item.DeviceChannel?.Device?.Id,
                    ChannelId = item.DeviceChannel?.Id ?? 0
                });
            }
            // The whole ExternalObjects array is replaced, and an unlinked object is stored with a
            // null DeviceId and ChannelId 0.
            currentRoom.ResourceConfiguration.ExternalObjects = externalObjects.ToArray();
            // Only reset and start scenes are written here; SetRoom also reads WorkSceneId and
            // DemoSceneId, but this method does not save them.
            AddSceneDefaults(currentRoom.LogicConfiguration.ResetDefaults, item => item.ResetSceneId);
            AddSceneDefaults(currentRoom.LogicConfiguration.StartDefaults, item => item.StartSceneId);
        }

        /// <summary>
        /// The id is used as given, with no uniqueness check; EnsureDmxSceneController picks a free
        /// id before calling this.
        /// </summary>
        public ExternalObjectModel NewItem(Calvavio.ErcBasics.Types.SmartObjectType eoType, string objectId)
        {
            var newItem = new ExternalObjectModel(eoType)
            {
                Id = objectId
            };
            _itemCollection.Add(newItem);
            return newItem;
        }

        public void DeleteItem(ExternalObjectModel item)
        {
            // Removing an item that is not in the list does nothing.
            _itemCollection.Remove(item);
        }
    }
}
