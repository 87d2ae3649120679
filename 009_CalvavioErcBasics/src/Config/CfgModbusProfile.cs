/*
 * Groups the addressing base, the default byte and word order, and the channel mappings under a
 * profile name. Every attribute is always written, and XML writes enums by member name.
 */
using System.Xml;
using System.Xml.Serialization;
using System.Text.Json.Serialization;
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcBasics.Config;

/// <summary>
/// Reusable Modbus device profile describing base addressing, byte/word order defaults, and
/// channel mappings for an expected physical device. Selected per <see cref="CfgModbusDevice"/>.
/// </summary>
public class CfgModbusProfile
{
    [XmlAttribute]
    public string Name { get; set; }

    [XmlAttribute]
    public string Title { get; set; }

    [XmlAttribute]
    public bool IsBuiltIn { get; set; }

    [XmlAttribute]
    public ModbusAddressBase AddressBase { get; set; }

    [XmlAttribute]
    public ModbusByteOrder DefaultByteOrder { get; set; }

    [XmlAttribute]
    public ModbusWordOrder DefaultWordOrder { get; set; }

    /// <summary>
    /// Each channel is written as a ModbusProfileChannel element, and the list starts empty rather
    /// than null.
    /// </summary>
    [XmlArrayItem("ModbusProfileChannel")]
    public CfgModbusProfileChannel[] Channels { get; set; } = [];
}
