/*
 * Describes a named DMX personality in one of two forms: separate parts and channels, or a single
 * list of channel definitions.
 */
using System.Text.Json.Serialization;
using System.Xml.Serialization;

namespace Calvavio.ErcBasics.Config;

public class CfgDmxPersonality
{
    [XmlAttribute]
    public string Name { get; set; }

    [XmlAttribute]
    public string Title { get; set; }

    [XmlAttribute]
    public bool IsBuiltIn { get; set; }

    [XmlArrayItem("DmxPart")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CfgDmxPart[] DmxParts { get; set; }

    [XmlArrayItem("DmxChannel")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CfgDmxChannel[] DmxChannels { get; set; }

    [XmlArrayItem("Channel")]
    public CfgDmxChannelDefinition[] Channels { get; set; }

    /// <summary>
    /// Once Channels is set, XML leaves out both the part list and the channel list; JSON leaves
    /// out each list only when it is null.
    /// </summary>
    public bool ShouldSerializeDmxParts()
    {
        return Channels == null;
    }

    public bool ShouldSerializeDmxChannels()
    {
        return Channels == null;
    }
}
