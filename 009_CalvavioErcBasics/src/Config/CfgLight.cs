/*
 * Binds a light of a given type to a device channel, with a monitor flag.
 */
using System.Text.Json.Serialization;
using System.Xml.Serialization;
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcBasics.Config;

public class CfgLight : CfgOrganizedItem
{
    [XmlAttribute]
    public string Id { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    [XmlAttribute]
    public LightType LightType { get; set; }

    [XmlAttribute]
    public string DeviceId { get; set; }

    [XmlAttribute]
    public int ChannelId { get; set; }

    [XmlAttribute]
    public bool Monitor { get; set; }

    /// <summary>
    /// An empty device id is left out and reads back as null.
    /// </summary>
    public bool ShouldSerializeDeviceId()
    {
        return !string.IsNullOrEmpty(DeviceId);
    }

    public bool ShouldSerializeChannelId()
    {
        return ChannelId != 0;
    }

    /// <summary>
    /// Only a true Monitor is written, so a missing attribute reads back as false.
    /// </summary>
    public bool ShouldSerializeMonitor()
    {
        return Monitor;
    }
}
