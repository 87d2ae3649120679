/*
 * Describes an actuator by id that can be bound to a device channel, written to XML as attributes.
 */
using System.Xml.Serialization;

namespace Calvavio.ErcBasics.Config;

public class CfgActuator : CfgOrganizedItem
{
    [XmlAttribute]
    public string Id { get; set; }

    [XmlAttribute]
    public string DeviceId { get; set; }

    [XmlAttribute]
    public int ChannelId { get; set; }

    public bool ShouldSerializeDeviceId()
    {
        return !string.IsNullOrEmpty(DeviceId);
    }

    /// <summary>
    /// An int's default is 0, so a zero channel writes no ChannelId attribute.
    /// </summary>
    public bool ShouldSerializeChannelId()
    {
        return ChannelId != default;
    }
}
