/*
 * Base for config items that are placed by Group and Subgroup. Each value is written as an XML
 * attribute only when it is non-empty.
 */
using System.Xml.Serialization;

namespace Calvavio.ErcBasics.Config;

public abstract class CfgOrganizedItem
{
    [XmlAttribute] public string? Group    { get; set; }
    [XmlAttribute] public string? Subgroup { get; set; }

    public bool ShouldSerializeGroup()    => !string.IsNullOrEmpty(Group);
    public bool ShouldSerializeSubgroup() => !string.IsNullOrEmpty(Subgroup);
}
