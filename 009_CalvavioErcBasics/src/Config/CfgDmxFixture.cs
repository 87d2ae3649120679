/*
 * Places a named DMX fixture at a DMX channel, defined by a personality name or by inline channel
 * definitions.
 */
using System.Xml.Serialization;
using System.Text.Json.Serialization;

namespace Calvavio.ErcBasics.Config;

public class CfgDmxFixture
{
    [XmlAttribute]
    public string Name { get; set; }

    [XmlAttribute]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string PersonalityName { get; set; }

    [XmlAttribute]
    public int DmxChannel { get; set; }

    [XmlAttribute]
    public string TypeLabel { get; set; }

    [XmlArrayItem("Channel")]
    public CfgDmxChannelDefinition[] Channels { get; set; }

    /// <summary>
    /// XML writes the personality name only when no inline channels exist; JSON skips it only when
    /// it is null.
    /// </summary>
    public bool ShouldSerializePersonalityName()
    {
        return Channels == null && !string.IsNullOrEmpty(PersonalityName);
    }
}
