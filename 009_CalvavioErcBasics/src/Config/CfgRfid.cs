/*
 * Links a tag reader to a device and a channel. XML leaves out an empty device id and a zero
 * channel, and a missing channel reads back as zero.
 */
using System.Xml;
using System.Xml.Serialization;
using System.Text.Json.Serialization;

namespace Calvavio.ErcBasics.Config;

public class CfgRfid : CfgOrganizedItem
{
    [XmlAttribute]
    public string Id { get; set; }

    [XmlAttribute]
    public string DeviceId { get; set; }

    [XmlAttribute]
    public int ChannelId { get; set; }

    public bool ShouldSerializeDeviceId()
    {
        return !String.IsNullOrEmpty(DeviceId);
    }

    public bool ShouldSerializeChannelId()
    {
        return ChannelId != 0;
    }
}
