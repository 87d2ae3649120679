/*
 * Names one Modbus unit by its unit id and points to a profile by ProfileName.
 */
using System.Xml.Serialization;

namespace Calvavio.ErcBasics.Config;

public class CfgModbusDevice
{
    [XmlAttribute] public string? Name        { get; set; }
    [XmlAttribute] public string  ProfileName { get; set; } = null!;
    [XmlAttribute] public int     UnitId      { get; set; }
}
