/*
 * Describes a named Modbus device profile. It holds the address base and the default byte and word
 * order for the whole profile, and it lists the channels that map resource channels to registers.
 * All scalar settings are written as XML attributes.
 */
using System.Xml.Serialization;
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcBasics.Config;

public class CfgModbusProfile
{
    [XmlAttribute] public string Name             { get; set; } = null!;
    [XmlAttribute] public string? Title           { get; set; }
    [XmlAttribute] public bool IsBuiltIn          { get; set; }
    [XmlAttribute] public ModbusAddressBase AddressBase { get; set; }
    [XmlAttribute] public ModbusByteOrder DefaultByteOrder { get; set; }
    [XmlAttribute] public ModbusWordOrder DefaultWordOrder { get; set; }
    [XmlArrayItem("ModbusProfileChannel")]
    public CfgModbusProfileChannel[] Channels     { get; set; } = [];
}
