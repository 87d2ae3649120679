using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcDesigner.ViewModels;
using Calvavio.ErcPrimitives.Types;

namespace Calvavio.Desktop.Tests.Designer;

/// <summary>
/// Rules that the room setup dialogs reach through their fields: the channel types the
/// new-channel dialog offers per device, and the emergency assignments the emergency pane writes
/// into the room settings.
/// </summary>
public class RoomSetupDialogRulesTests
{
    [Fact]
    public void TheNewChannelDialogOffersWhatTheDeviceTakesAndSuggestsAName()
    {
        var audioBox = new CreateExternalChannelViewModel(DeviceType.CalvavioAudioBox, [], new CreationNameSession());
        Assert.Equal([ResourceType.SmartObject], audioBox.ResourceTypes);
        Assert.Equal([SmartObjectType.Relay, SmartObjectType.Schedule, SmartObjectType.HintViewer],
            audioBox.Items.Select(item => (SmartObjectType)item.Item));
        Assert.True(audioBox.SelectedItem.IsChecked);
        Assert.Equal("Relay", audioBox.ChannelName);

        var smartBox = new CreateExternalChannelViewModel(DeviceType.CustomSmartBox, [], new CreationNameSession());
        smartBox.SelectedResourceType = ResourceType.Light;
        Assert.NotEmpty(smartBox.Items);
        Assert.DoesNotContain(smartBox.Items, item => (LightType)item.Item is LightType.None or LightType.Vibrant);
        Assert.Equal(smartBox.Items[0].Item.ToString(), smartBox.ChannelName);
        // A type without subtypes leaves no choice selected, and the name follows the type.
        smartBox.SelectedResourceType = ResourceType.Input;
        Assert.Empty(smartBox.Items);
        Assert.Null(smartBox.SelectedItem);
        Assert.Equal("Input", smartBox.ChannelName);
    }

    [Fact]
    public void EmergencyAssignmentsAreSavedOncePerIdIntoTheLogicConfiguration()
    {
        var settings = new RoomSettingsViewModel();
        settings.EmergencyLightOutputs = ["Lamp1", "LAMP1", " ", "Lamp2"];
        settings.SetEmergencyButtonInputs(false, ["Button1", "button1"]);
        var logic = new LogicConfiguration();

        settings.SaveEmergencySettings(logic);

        Assert.Equal(["Lamp1", "Lamp2"], logic.EmergencyOutputs!.Lights);
        Assert.Empty(logic.EmergencyOutputs.UnlockLocks);
        Assert.Equal(["Button1"], logic.RoomEmergencyButtons!.InputIds);
        // An untouched host group with the default type is not written.
        Assert.Null(logic.HostEmergencyButtons);
    }
}
