/*
 * Describes a named node of a device with its type, profile and id, each as an XML attribute.
 */
using System.Xml.Serialization;
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcBasics.Config;

public class CfgDeviceNode
{
    [XmlAttribute]
    public string Name { get; set; }

    [XmlAttribute]
    public DeviceNodeType NodeType { get; set; }

    [XmlAttribute]
    public string ProfileName { get; set; }

    [XmlAttribute]
    public string NodeId { get; set; }
}
