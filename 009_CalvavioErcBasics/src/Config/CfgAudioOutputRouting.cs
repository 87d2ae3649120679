/*
 * Maps one numbered audio output to a routing mode; JSON writes the mode by its enum name, XML as
 * an attribute.
 */
using System.Text.Json.Serialization;
using System.Xml.Serialization;
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcBasics.Config;

public sealed class CfgAudioOutputRouting
{
    [XmlAttribute]
    public int OutputNumber { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    [XmlAttribute]
    public AudioRoutingMode Mode { get; set; }
}
