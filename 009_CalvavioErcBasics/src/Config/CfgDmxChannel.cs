/*
 * Describes one DMX channel by offset, type, optional custom type, resolution and part name, all
 * as XML attributes with no omission rules.
 */
using System.Xml.Serialization;
using System.Text.Json.Serialization;
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcBasics.Config;

public class CfgDmxChannel
{
    [XmlAttribute]
    public int Offset { get; set; }

    [XmlAttribute]
    public DmxChannelType ChannelType { get; set; }

    [XmlAttribute]
    public string CustomType { get; set; }

    [XmlAttribute]
    public int Resolution { get; set; }

    [XmlAttribute]
    public string PartName { get; set; }
}
