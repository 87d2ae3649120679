/*
 * Saves a user DMX template with two light channels into a room through one DMX personality view
 * model, then reads it back with a new view model built on the same empty configuration, and
 * checks that the channel names come back in order.
 */
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.ViewModels;
using Microsoft.Extensions.Configuration;

namespace Calvavio.Desktop.Tests.Designer;

[Collection("Designer")]
public class DmxTemplateTests
{
    [Fact]
    public void AUserTemplateOfLightChannelsIsSavedWithTheRoomAndReadBack()
    {
        var room = new RoomModel(Path.GetTempPath(), "Dmx");
        room.SetConfiguration(new ResourceConfiguration(), new LogicConfiguration());
        var config = new ConfigurationBuilder().Build();
        var templates = new DmxPersonalityViewModel(config);
        templates.ItemCollection.Add(new DmxPersonality { Name = "ParFog", Title = "Par + spot", Channels = [
            new CfgDmxChannelDefinition { Name = "Par", ResourceType = ResourceType.Light, LightType = LightType.Rgb },
            new CfgDmxChannelDefinition { Name = "Spot", ResourceType = ResourceType.Light, LightType = LightType.Dimmer, Offset = 3 }] });

        templates.SaveRoom(room);
        // A fresh view model, so only what SaveRoom stored in the room can appear after SetRoom.
        var reread = new DmxPersonalityViewModel(config);
        reread.SetRoom(room);

        // Exactly one template must come back, with Par before Spot.
        Assert.Equal(["Par", "Spot"], Assert.Single(reread.ItemCollection).GetChannels().Select(c => c.Name));
    }
}
