/*
 * Base for configuration items that can be sorted into a group and a subgroup. XML leaves each one
 * out when it is null or empty.
 */
using System.Xml;
using System.Xml.Serialization;
using System.Text.Json.Serialization;

namespace Calvavio.ErcBasics.Config;

public abstract class CfgOrganizedItem
{
    [XmlAttribute]
    public string Group { get; set; }

    [XmlAttribute]
    public string Subgroup { get; set; }

    public bool ShouldSerializeGroup()
    {
        return !string.IsNullOrEmpty(Group);
    }

    public bool ShouldSerializeSubgroup()
    {
        return !string.IsNullOrEmpty(Subgroup);
    }

}
