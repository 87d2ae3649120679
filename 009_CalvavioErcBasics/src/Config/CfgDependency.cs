/*
 * Links to a referenced item, optionally only for certain skill levels.
 */
using System;
using System.Linq;
using System.Xml.Serialization;

namespace Calvavio.ErcBasics.Config;

public class CfgDependency
{
    [XmlAttribute]
    public string ReferenceId { get; set; }

    [XmlAttribute]
    public bool LimitSkillLevels { get; set; }

    [XmlArrayItem("SkillLevel")]
    public string[] SkillLevels { get; set; } = [];

    /// <summary>
    /// With no limit every level matches; otherwise the match ignores case, so "Expert" matches
    /// "expert", and a null list matches nothing.
    /// </summary>
    public bool AppliesToSkillLevel(string skillLevel)
    {
        return !LimitSkillLevels || (SkillLevels ?? []).Any(level =>
            string.Equals(level, skillLevel, StringComparison.OrdinalIgnoreCase));
    }
}
