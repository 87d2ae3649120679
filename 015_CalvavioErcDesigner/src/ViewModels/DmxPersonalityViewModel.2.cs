/*
 * Keeps the list of DMX personalities for the open room and moves it between the view and the
 * room's resource configuration. SetRoom normalizes the configuration, turns every non-built-in
 * template into a new DmxPersonality, then appends built-in templates read from configuration.
 * SetRoom only adds to the collection, and CloseRoom is the method that empties it. SaveRoom
 * writes user personalities back as CfgDmxPersonality entries in DmxTemplates, clears
 * DmxPersonalities and sets DmxSchemaVersion to 2. The IsBuiltIn flag separates the two sources:
 * it is set on configuration entries and excluded when saving.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;

namespace Calvavio.ErcDesigner.ViewModels;

public class DmxPersonalityViewModel
{
    /// <summary>
    /// Source of the built-in templates; when null, AddBuiltInPersonalities falls back to
    /// RoomDirector.Instance.Configuration.
    /// </summary>
    private readonly IConfiguration? _configuration;

    public DmxPersonalityViewModel(IConfiguration? configuration = null)
    {
        _configuration = configuration;
    }

    private readonly ObservableCollection<DmxPersonality> _itemCollection = new();

    public ObservableCollection<DmxPersonality> ItemCollection => _itemCollection;

    public void SetRoom(RoomModel room)
    {
        DmxConfigurationMigration.Normalize(room.ResourceConfiguration);
        // Built-in templates stored in the room are skipped here; built-ins come only from
        // AddBuiltInPersonalities.
        foreach (var template in room.ResourceConfiguration.DmxTemplates.Where(t => !t.IsBuiltIn))
        {
            // DmxChannel and DmxPart entries become new objects, and a null DmxChannels or
            // DmxParts becomes an empty array, while a null Channels stays null.
            _itemCollection.Add(new DmxPersonality
            {
                Name = template.Name,
                Title = template.Title,
                IsBuiltIn = template.IsBuiltIn,
                Channels = template.Channels?.Select(c => c.Copy()).ToArray(),
                DmxChannels = (template.DmxChannels ?? []).Select(ch => new DmxChannel
                {
                    Offset = ch.Offset,
                    ChannelType = ch.ChannelType,
                    CustomType = ch.CustomType,
                    Resolution = ch.Resolution,
                    PartName = ch.PartName
                }).ToArray(),
                DmxParts = (template.DmxParts ?? []).Select(obj => new DmxPart
                {
                    Name = obj.Name,
                    OutputMode = obj.OutputMode,
                    LightType = obj.LightType,
                    ResourceType = obj.ResourceType
                }).ToArray(),
            });
        }

        // Runs after the user templates are added so that its name check drops any built-in whose
        // name a user template already uses.
        AddBuiltInPersonalities();
    }

    public void CloseRoom()
    {
        _itemCollection.ClearOneByOne();
    }

    public void SaveRoom(RoomModel currentRoom)
    {
        var items = new List<CfgDmxPersonality>();
        // Only user personalities whose channels all have ResourceType DmxTemplate are saved;
        // built-ins are rebuilt from configuration on the next SetRoom.
        foreach (var template in _itemCollection.Where(t => !t.IsBuiltIn && t.GetChannels().All(c => c.ResourceType == ResourceType.DmxTemplate)))
        {
            items.Add(new CfgDmxPersonality
            {
                Name = template.Name,
                Title = template.Title,
                IsBuiltIn = template.IsBuiltIn,
                Channels = template.GetChannels().Select(c => c.Copy()).ToArray()
            });
        }

        // Replaces the whole template array, and only the channels from GetChannels are written
        // for each personality, not DmxChannels or DmxParts.
        currentRoom.ResourceConfiguration.DmxTemplates = items.ToArray();
        // DmxPersonalities is set to null so the saved data sits only in DmxTemplates, tagged with
        // schema version 2.
        currentRoom.ResourceConfiguration.DmxPersonalities = null;
        currentRoom.ResourceConfiguration.DmxSchemaVersion = 2;
    }

    public void AddBuiltInPersonalities()
    {
        // Binds the DmxBuiltInTemplates section to DmxPersonality[]; Get yields null when the
        // section is missing, so nothing is added then.
        var fromConfig = (_configuration ?? RoomDirector.Instance.Configuration).GetSection("DmxBuiltInTemplates").Get<DmxPersonality[]>();
        if (fromConfig != null)
        {
            // Keeps entries with more than one channel, all of type DmxTemplate, and a name not
            // yet in the list; for example, a single-channel template or one named like a user
            // template is dropped.
            var personalities = fromConfig.Where(p => p.GetChannels().Length > 1)
                .Where(p => p.GetChannels().All(c => c.ResourceType == ResourceType.DmxTemplate))
                .Where(p => !_itemCollection.Any(c => c.Name == p.Name)).ToArray();
            foreach (var personality in personalities)
            {
                // Marked built-in so SaveRoom leaves them out of the room file.
                personality.IsBuiltIn = true;
            }

            _itemCollection.AddRange(personalities);
        }
    }
}
