/*
 * Binds an input or output id to a device channel, with an invert flag; XML leaves out an empty
 * device id, a zero channel and a false Invert.
 */
using System.Xml.Serialization;

namespace Calvavio.ErcBasics.Config;

public class CfgInputOutput : CfgOrganizedItem
{
    [XmlAttribute]
    public string Id { get; set; }

    [XmlAttribute]
    public string DeviceId { get; set; }

    [XmlAttribute]
    public int ChannelId { get; set; }

    [XmlAttribute]
    public bool Invert { get; set; }

    public bool ShouldSerializeDeviceId()
    {
        return !string.IsNullOrEmpty(DeviceId);
    }

    public bool ShouldSerializeChannelId()
    {
        return ChannelId != 0;
    }

    public bool ShouldSerializeInvert()
    {
        return Invert;
    }
}
