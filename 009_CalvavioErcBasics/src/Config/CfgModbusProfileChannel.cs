/*
 * Every attribute here is always written, and an attribute missing from a file reads back as its
 * initializer.
 */
using System.Xml;
using System.Xml.Serialization;
using System.Text.Json.Serialization;
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcBasics.Config;

/// <summary>
/// Mapping from a numeric Modbus channel to a physical register (and optional bit) with an
/// associated datatype and raw-to-engineering scaling endpoints.
/// </summary>
public class CfgModbusProfileChannel
{
    [XmlAttribute]
    public int ChannelAddress { get; set; }

    [XmlAttribute]
    public ResourceType ResourceType { get; set; }

    [XmlAttribute]
    public ModbusDataArea DataArea { get; set; }

    [XmlAttribute]
    public int RegisterAddress { get; set; }

    /// <summary>
    /// Starts at -1, so a file with no BitIndex attribute stays distinct from bit 0.
    /// </summary>
    [XmlAttribute]
    public int BitIndex { get; set; } = -1;

    [XmlAttribute]
    public ModbusDataType DataType { get; set; }

    [XmlAttribute]
    public double RawValueAtZero { get; set; }

    /// <summary>
    /// With RawValueAtZero left at zero, a channel with neither attribute gets the endpoints 0 and
    /// 1.0.
    /// </summary>
    [XmlAttribute]
    public double RawValueAtFullScale { get; set; } = 1.0;
}
