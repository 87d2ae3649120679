/*
 * Holds the fixture templates shown for the open room. User templates are read from the room's
 * resource configuration, and built-in templates from the configuration section are appended after
 * them. SetRoom must run first, because it normalizes the stored configuration before reading it.
 * CloseRoom empties the list. SaveRoom writes back only the user templates whose channels are all
 * plain DMX channels, in the schema version 2 layout. Built-in templates are never saved and are
 * added again from configuration on every load.
 */
using Microsoft.Extensions.Configuration;
using Calvavio.ErcDesigner.DataModels;
using System.Collections.ObjectModel;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcDesigner.ViewModels
{
    public class DmxPersonalityViewModel
    {
        /// <summary>
        /// Shared by all three room methods. User templates come first and built-ins are appended
        /// after them, and a built-in is added only when no entry with the same name is already
        /// present.
        /// </summary>
        private readonly ObservableCollection<DmxPersonality> _itemCollection = [];

        public ObservableCollection<DmxPersonality> ItemCollection
        {
            get { return this._itemCollection; }
        }

        private readonly IConfiguration? _configuration;

        /// <summary>
        /// When no configuration is passed, built-in templates are read from the RoomDirector
        /// instance configuration at load time.
        /// </summary>
        public DmxPersonalityViewModel(IConfiguration? configuration = null)
        {
            _configuration = configuration;
        }

        public void SetRoom(RoomModel room)
        {
            // Runs before the loop so the templates are read only after
            // DmxConfigurationMigration.Normalize has processed the stored configuration.
            DmxConfigurationMigration.Normalize(room.ResourceConfiguration);
            // Entries flagged IsBuiltIn in the stored file are skipped, because built-ins are
            // added from configuration at the end.
            foreach (CfgDmxPersonality personality in room.ResourceConfiguration.DmxTemplates.Where(t => !t.IsBuiltIn))
            {
                // DmxChannels and DmxParts are rebuilt as new data-model objects. A null
                // DmxChannels or DmxParts becomes an empty array, while a null Channels stays
                // null.
                _itemCollection.Add(new DmxPersonality
                {
                    Name = personality.Name,
                    Title = personality.Title,
                    IsBuiltIn = personality.IsBuiltIn,
                    Channels = personality.Channels?.Select(c => c.Copy()).ToArray(),
                    DmxChannels = (personality.DmxChannels ?? [])
                        .Select(ch => new DataModels.DmxChannel
                        { Offset = ch.Offset, ChannelType = ch.ChannelType, CustomType = ch.CustomType, Resolution = ch.Resolution, PartName = ch.PartName })
                        .ToArray(),
                    DmxParts = (personality.DmxParts ?? [])
                        .Select(obj => new DataModels.DmxPart
                        { Name = obj.Name, OutputMode = obj.OutputMode, LightType = obj.LightType, ResourceType = obj.ResourceType })
                        .ToArray(),
                });
            }

            // Runs after the user templates are in the list, so a user template that shares a name
            // with a built-in one keeps that name and the built-in is left out.
            this.AddBuiltInPersonalities();
        }

        public void CloseRoom()
        {
            _itemCollection.ClearOneByOne();
        }

        public void SaveRoom(RoomModel currentRoom)
        {
            var room = new List<CfgDmxPersonality>();
            // Built-ins are dropped on save, and so is any template with a channel whose
            // ResourceType is not Light. Only Name, Title, IsBuiltIn and Channels are
            // written, so DmxChannels and DmxParts are not carried into the saved entry.
            foreach (var item in this._itemCollection.Where(t => !t.IsBuiltIn && t.GetChannels().All(c => c.ResourceType == ResourceType.Light)))
            {
                room.Add(new CfgDmxPersonality
                {
                    Name = item.Name,
                    Title = item.Title,
                    IsBuiltIn = item.IsBuiltIn,
                    Channels = item.GetChannels().Select(c => c.Copy()).ToArray(),
                });
            }

            currentRoom.ResourceConfiguration.DmxTemplates = room.ToArray();
            // Clears DmxPersonalities and sets DmxSchemaVersion to 2, leaving DmxTemplates as the
            // only template list in the room.
            currentRoom.ResourceConfiguration.DmxPersonalities = null;
            currentRoom.ResourceConfiguration.DmxSchemaVersion = 2;
        }

        public void AddBuiltInPersonalities()
        {
            var templates = (_configuration ?? RoomDirector.Instance.Configuration).GetSection("DmxBuiltInTemplates")
                .Get<DataModels.DmxPersonality[]>();
            if (templates is not null)
            {
                // Keeps a configured template only if it has more than one channel, all its
                // channels are Light resources, and its name is not yet in the list. A
                // one-channel template, for example, is never offered.
                var missing = templates
                    .Where(p => p.GetChannels().Length > 1)
                    .Where(p => p.GetChannels().All(c => c.ResourceType == ResourceType.Light))
                    .Where(p => !_itemCollection.Any(c => c.Name == p.Name)).ToArray();
                // Marking them built-in makes SaveRoom skip them and makes a later SetRoom ignore
                // any that were stored.
                foreach (var personality in missing)
                    personality.IsBuiltIn = true;
                _itemCollection.AddRange(missing);
            }
        }
    }
}
