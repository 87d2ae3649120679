/*
 * Describes one microphone routing target: its group, its audio player channel, and a ducking
 * level plus the object ids to duck. XML leaves out a zero level and an empty id list.
 */
using System.Xml;
using System.Xml.Serialization;
using System.Text.Json.Serialization;

namespace Calvavio.ErcBasics.Config;

public sealed class CfgMicrophoneDestination
{
    [XmlAttribute]
    public string Id { get; set; }

    [XmlAttribute]
    public string Name { get; set; }

    [XmlAttribute]
    public string GroupId { get; set; }

    [XmlAttribute]
    public string AudioPlayerChannel { get; set; }

    [XmlAttribute]
    public int DuckingLevel { get; set; }

    public bool ShouldSerializeDuckingLevel()
    {
        return DuckingLevel != 0;
    }

    [XmlArrayItem("ObjectId")]
    public string[] DuckingObjectIds { get; set; } = [];

    public bool ShouldSerializeDuckingObjectIds()
    {
        // Treats a null list like an empty one, so a null list is left out instead of failing.
        return (DuckingObjectIds?.Length ?? 0) > 0;
    }
}
