/*
 * Backs the editing of one fixture on a device: its name, its start DMX channel and, through
 * ChannelEditor, its channel list. OrgFixtureName keeps the name the fixture had when the editor
 * opened, so the duplicate-name and overlap checks leave the fixture itself out. TryValidate stops
 * at the first rule that fails and returns that rule's message.
 */
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Helpers;

namespace Calvavio.ErcDesigner.ViewModels;

public class EditDmxFixtureViewModel
{
    private readonly DeviceModel _deviceModel;

    public string FixtureName {get; set;}
    public string OrgFixtureName { get; set; }
    public int DmxChannel {get; set;  }
    public DeviceModel DeviceModel => _deviceModel;
    public DmxChannelListViewModel ChannelEditor { get; }

    public bool TryValidate(out string? error)
    {
        if (!Validator.ValidateIdentifier(FixtureName, out error)) return false;
        if (DeviceModel.FixtureList.Any(f => f.Name != OrgFixtureName && string.Equals(f.Name, FixtureName, StringComparison.OrdinalIgnoreCase)))
        { error = "The fixture name already exists."; return false; }
        if (!ChannelEditor.TryValidate(out error)) return false;
        if (ChannelEditor.Entries.Count == 0) { error = "A fixture needs at least one channel."; return false; }
        // A fixture starting at DmxChannel 510 with a span of 4 ends at 513. That is past 512, so
        // it is rejected.
        int span = ChannelEditor.Span, end = DmxChannel + span - 1;
        if (DmxChannel < 1 || end > 512) { error = "The fixture must fit within DMX channels 1-512."; return false; }
        // Two ranges overlap when each starts no later than the other ends. For example, 10–12 and
        // 12–15 share channel 12.
        if (DeviceModel.FixtureList.Any(f => f.Name != OrgFixtureName && DmxChannel <= f.DmxChannel + f.ChannelSpan - 1 && end >= f.DmxChannel))
        { error = "These DMX channels are already in use."; return false; }
        error = null;
        return true;
    }

    public EditDmxFixtureViewModel(DeviceModel deviceModel, string fixtureName, int dmxChannel)
    {
        _deviceModel = deviceModel;
        OrgFixtureName = fixtureName;
        FixtureName = fixtureName;
        DmxChannel = dmxChannel;
        // Throws if no fixture on the device has the given name.
        ChannelEditor = new(deviceModel.FixtureList.First(f => f.Name == fixtureName).Channels);
    }
}
