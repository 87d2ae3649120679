/*
 * Holds the edited name and first DMX channel of one fixture in a DeviceModel, plus a channel list
 * editor built from that fixture's channels. TryValidate runs its checks in a fixed order and
 * stops at the first failure: identifier, unique name, channel list, at least one channel, range
 * 1–512, then overlap. OrgFixtureName excludes the fixture being edited from the name and overlap
 * checks.
 */
using System;
using System.Linq;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Helpers;

namespace Calvavio.ErcDesigner.ViewModels;

public class EditDmxFixtureViewModel
{
    private readonly DeviceModel _deviceModel;

    public string FixtureName { get; set; }
    public string OrgFixtureName { get; set; }
    public int DmxChannel { get; set; }
    public DeviceModel DeviceModel => _deviceModel;
    public DmxChannelListViewModel ChannelEditor { get; }

    public bool TryValidate(out string error)
    {
        if (!Validator.ValidateIdentifier(FixtureName, out error))
            return false;
        // Names are compared ignoring case, so "Spot" clashes with "spot" on another fixture.
        if (DeviceModel.FixtureList.Any(f => f.Name != OrgFixtureName && string.Equals(f.Name, FixtureName, StringComparison.OrdinalIgnoreCase)))
        {
            error = "The fixture name already exists.";
            return false;
        }

        if (!ChannelEditor.TryValidate(out error))
            return false;
        if (ChannelEditor.Entries.Count == 0)
        {
            error = "A fixture needs at least one channel.";
            return false;
        }

        // Last occupied channel; for example, DmxChannel 10 with Span 4 gives 13.
        var end = DmxChannel + ChannelEditor.Span - 1;
        if (DmxChannel < 1 || end > 512)
        {
            error = "The fixture must fit within DMX channels 1-512.";
            return false;
        }

        // Two ranges overlap when each starts at or before the other's end; for example, 10–13
        // clashes with an existing 12–13 but not with 14–15.
        if (DeviceModel.FixtureList.Any(f => f.Name != OrgFixtureName && DmxChannel <= f.DmxChannel + f.ChannelSpan - 1 && !(end < f.DmxChannel)))
        {
            error = "These DMX channels are already in use.";
            return false;
        }

        error = null!;
        return true;
    }

    public EditDmxFixtureViewModel(DeviceModel deviceModel, string fixtureName, int dmxChannel)
    {
        _deviceModel = deviceModel;
        OrgFixtureName = fixtureName;
        FixtureName = fixtureName;
        DmxChannel = dmxChannel;
        // First throws when no fixture in the list has the given name.
        ChannelEditor = new DmxChannelListViewModel(deviceModel.FixtureList.First(f => f.Name == fixtureName).Channels);
    }
}
