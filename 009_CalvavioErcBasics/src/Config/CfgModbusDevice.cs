/*
 * Records a Modbus device's name, profile name and unit id, all as XML attributes that are always
 * written.
 */
using System.Xml;
using System.Xml.Serialization;
using System.Text.Json.Serialization;

namespace Calvavio.ErcBasics.Config;

public class CfgModbusDevice
{
    [XmlAttribute]
    public string Name { get; set; }

    [XmlAttribute]
    public string ProfileName { get; set; }

    [XmlAttribute]
    public int UnitId { get; set; }
}
