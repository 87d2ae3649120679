/*
 * Links an RFID entry to a device channel. DeviceId is written only when it is non-empty, and
 * ChannelId only when it is non-zero.
 */
using System.Xml.Serialization;

namespace Calvavio.ErcBasics.Config;

public class CfgRfid : CfgOrganizedItem
{
    [XmlAttribute] public string? Id         { get; set; }
    [XmlAttribute] public string? DeviceId   { get; set; }
    [XmlAttribute] public int     ChannelId  { get; set; }

    public bool ShouldSerializeDeviceId()  => !string.IsNullOrEmpty(DeviceId);
    public bool ShouldSerializeChannelId() => ChannelId != 0;
}
