/*
 * Defines a block of DMX channels, with defaults for an 8-bit dimmer light. StartChannel, Span and
 * TypeName are computed and kept out of both XML and JSON.
 */
using System.Text.Json.Serialization;
using System.Xml.Serialization;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcBasics.Helpers;

namespace Calvavio.ErcBasics.Config;

public class CfgDmxChannelDefinition
{
    [XmlAttribute]
    public string Name { get; set; }

    [XmlAttribute]
    public int Offset { get; set; }

    [XmlAttribute]
    public ResourceType ResourceType { get; set; } = ResourceType.Light;

    [XmlAttribute]
    public LightType LightType { get; set; } = LightType.Dimmer;

    [XmlAttribute]
    public int Resolution { get; set; } = 8;

    [XmlAttribute]
    public DmxChannelType ScalarType { get; set; } = DmxChannelType.Dimmer;

    [XmlAttribute]
    public DmxChannelType WhiteType { get; set; } = DmxChannelType.White;

    [XmlAttribute]
    public DmxOutputMode OutputMode { get; set; }

    [XmlAttribute]
    public bool DimmerFirst { get; set; }

    [XmlAttribute]
    public bool DimmerLast { get; set; }

    /// <summary>
    /// Offsets count from zero and StartChannel from one, so offset 0 gives channel 1.
    /// </summary>
    [XmlIgnore]
    [JsonIgnore]
    public int StartChannel => Offset + 1;

    /// <summary>
    /// Multiplies the number of channel types from DmxChannelLayout by the bytes per channel: four
    /// types at 16-bit resolution give 4 * 2 = 8. A resolution below 8 gives 0 by integer division.
    /// </summary>
    [XmlIgnore]
    [JsonIgnore]
    public int Span => DmxChannelLayout.ChannelTypes(this).Length * (Resolution / 8);

    [XmlIgnore]
    [JsonIgnore]
    public string TypeName => ResourceType == ResourceType.Light
        ? LightType switch
        {
            LightType.Rgb => "RGB",
            LightType.RgbW => "RGBW",
            LightType.RgbCct => "RGBCCT",
            LightType.Cct => "CCT",
            LightType.Cmy => "CMY",
            _ => LightType.ToString()
        }
        : ResourceType == ResourceType.Output
            ? OutputMode.ToString()
            : ResourceType.ToString();

    /// <summary>
    /// MemberwiseClone makes a shallow copy; every property here is a value type or a string.
    /// </summary>
    public CfgDmxChannelDefinition Copy()
    {
        return (CfgDmxChannelDefinition)MemberwiseClone();
    }
}
