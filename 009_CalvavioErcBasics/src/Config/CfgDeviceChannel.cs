/*
 * Describes one channel of a device, with its addressing, resource and light types, an optional
 * linked smart object, Hue identifiers and audio settings. The ShouldSerialize methods that match
 * a property drop zero, empty, None or Guid.Empty values from the XML. The audio output settings,
 * the audio input settings and the capabilities are marked JsonIgnore, so they appear only in XML.
 */
using System;
using System.Xml.Serialization;
using Calvavio.ErcBasics.Types;
using System.Text.Json.Serialization;

namespace Calvavio.ErcBasics.Config;

public class CfgDeviceChannel
{
    [XmlAttribute]
    public int Id { get; set; }

    [XmlAttribute]
    public int Address { get; set; }

    [XmlAttribute]
    public string ExternalObjectName { get; set; }

    [XmlAttribute]
    public string GroupName { get; set; }

    [XmlAttribute]
    public int ControllerId { get; set; }

    [XmlAttribute]
    public int VariantId { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    [XmlAttribute]
    public ResourceType ResourceType { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    [XmlAttribute]
    public LightType LightType { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    [XmlAttribute]
    public SmartObjectType ExternalObjectType { get; set; }

    /// <summary>
    /// A Guid property; the Guid.Empty value, which has no linked Hue device, writes no attribute.
    /// </summary>
    [XmlAttribute]
    public Guid HueDeviceId { get; set; }

    [XmlAttribute]
    public string HueDeviceType { get; set; }

    [JsonIgnore]
    [XmlArrayItem("AudioOutputSettings")]
    public CfgAudioOutputSettings[] AudioOutputSettingsList { get; set; } = [];

    /// <summary>
    /// Null means the channel has no audio input settings; XmlSerializer writes no element for a
    /// null reference.
    /// </summary>
    [JsonIgnore]
    public CfgAudioInputSettings AudioInputSettings { get; set; }

    /// <summary>
    /// Each capability is written as its own Capability element inside a Capabilities wrapper.
    /// </summary>
    [JsonIgnore]
    [XmlArrayItem("Capability")]
    public ResourceType[] Capabilities { get; set; } = [];

    /// <summary>
    /// Only positive addresses are written, so a negative address is left out just as zero is.
    /// </summary>
    public bool ShouldSerializeAddress()
    {
        return Address > 0;
    }

    public bool ShouldSerializeLightType()
    {
        return LightType != LightType.None;
    }

    public bool ShouldSerializeExternalObjectType()
    {
        return ExternalObjectType != SmartObjectType.None;
    }

    public bool ShouldSerializeExternalObjectName()
    {
        return !string.IsNullOrEmpty(ExternalObjectName);
    }

    public bool ShouldSerializeGroupName()
    {
        return !string.IsNullOrEmpty(GroupName);
    }

    public bool ShouldSerializeControllerId()
    {
        return ControllerId != 0;
    }

    public bool ShouldSerializeVariantId()
    {
        return VariantId != 0;
    }

    public bool ShouldSerializeHueDeviceId()
    {
        return HueDeviceId != Guid.Empty;
    }

    public bool ShouldSerializeHueDeviceType()
    {
        return !string.IsNullOrEmpty(HueDeviceType);
    }

    public bool ShouldSerializeAudioOutputSchemas()
    {
        return AudioOutputSettingsList is { Length: > 0 };
    }

    public bool ShouldSerializeAudioInputSchema()
    {
        return AudioInputSettings != null;
    }
}
