/*
 * Describes a room group with its own subgroups. A SortOrder of -1 means unset, so the value is
 * written only when it is zero or greater.
 */
using System.Xml.Serialization;

namespace Calvavio.ErcBasics.Config;

public class CfgRoomGroup
{
    [XmlAttribute] public string Id { get; set; } = null!;
    [XmlAttribute] public string Name { get; set; } = null!;
    public bool ShouldSerializeSortOrder() => SortOrder >= 0;
    [XmlAttribute] public int SortOrder { get; set; } = -1;
    [XmlArrayItem("Subgroup")]
    public CfgRoomSubgroup[] Subgroups { get; set; } = [];
}
