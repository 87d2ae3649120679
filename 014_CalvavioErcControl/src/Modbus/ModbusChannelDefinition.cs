/*
 * Holds the resolved Modbus addressing, data layout and raw scaling settings for one channel,
 * built by the gateway device from a profile channel and its device entry during channel mapping.
 */
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcControl.Modbus;

public sealed class ModbusChannelDefinition
{
    public byte UnitId { get; init; }

    public ushort ProtocolAddress { get; init; }

    public ModbusDataArea DataArea { get; init; }

    public ModbusDataType DataType { get; init; }

    public ModbusByteOrder ByteOrder { get; init; }

    public ModbusWordOrder WordOrder { get; init; }

    public double RawValueAtZero { get; init; }

    public int BitIndex { get; init; } = -1;

    public double RawValueAtFullScale { get; init; } = 1d;
}
