/*
 * Links an id to a smart object of a given type, optionally bound to a device channel.
 */
using Calvavio.ErcBasics.Types;
using System;
using System.Text.Json.Serialization;
using System.Xml.Serialization;

namespace Calvavio.ErcBasics.Config;

[Serializable]
public class CfgExternalObject : CfgOrganizedItem
{
    [XmlAttribute]
    public string Id { get; set; }

    [XmlAttribute]
    public string DeviceId { get; set; }

    [XmlAttribute]
    public int ChannelId { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    [XmlAttribute]
    public SmartObjectType ObjectType { get; set; }

    public bool ShouldSerializeDeviceId()
    {
        return !string.IsNullOrEmpty(DeviceId);
    }

    /// <summary>
    /// A zero channel and an empty device id are left out of the XML, so they read back as 0 and
    /// null.
    /// </summary>
    public bool ShouldSerializeChannelId()
    {
        return ChannelId != 0;
    }
}
