/*
 * Maps one profile channel onto a Modbus data area, a register address and a data type, with raw
 * reference values for zero and full scale.
 */
using System.Xml.Serialization;
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcBasics.Config;

public class CfgModbusProfileChannel
{
    [XmlAttribute] public int ChannelAddress { get; set; }
    [XmlAttribute] public ResourceType ResourceType { get; set; }
    [XmlAttribute] public ModbusDataArea DataArea { get; set; }
    [XmlAttribute] public int RegisterAddress { get; set; }
    /// <summary>
    /// The default of -1 lies outside the valid bit positions, which start at 0.
    /// </summary>
    [XmlAttribute] public int BitIndex { get; set; } = -1;
    [XmlAttribute] public ModbusDataType DataType { get; set; }
    [XmlAttribute] public double RawValueAtZero { get; set; }
    /// <summary>
    /// With the defaults, the raw reference span runs from 0 to 1.
    /// </summary>
    [XmlAttribute] public double RawValueAtFullScale { get; set; } = 1;
}
