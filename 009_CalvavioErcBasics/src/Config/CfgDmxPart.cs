/*
 * Describes a named part of a DMX personality by resource type, writing to XML only the fields
 * that fit that type.
 */
using Calvavio.ErcBasics.Types;
using System.Xml.Serialization;

namespace Calvavio.ErcBasics.Config;

public class CfgDmxPart
{
    [XmlAttribute]
    public string Name { get; set; }

    [XmlAttribute]
    public ResourceType ResourceType { get; set; }

    [XmlAttribute]
    public LightType LightType { get; set; }

    [XmlAttribute]
    public DmxOutputMode OutputMode { get; set; }

    /// <summary>
    /// Output mode is written only for Output resources with a known mode, and light type only for
    /// Light resources.
    /// </summary>
    public bool ShouldSerializeOutputMode()
    {
        return ResourceType == ResourceType.Output && OutputMode != DmxOutputMode.Unknown;
    }

    public bool ShouldSerializeLightType()
    {
        return ResourceType == ResourceType.Light;
    }

    public bool ShouldSerializeControlObjectType()
    {
        return ResourceType == ResourceType.Actuator;
    }
}
