/*
 * Converts between the 16-bit registers of a Modbus channel and plain numbers, and between those
 * numbers and the normalized values the rest of the control uses. Decoding and encoding share one
 * scheme. The value is laid out as big-endian bytes in a small buffer, the channel's word order
 * chooses which register holds which half, and its byte order chooses whether each register's two
 * bytes are swapped. ToRawValue and ToErcValue sit on top and scale analog channels linearly
 * between RawValueAtZero and RawValueAtFullScale. Bit channels are read here, while writing one
 * bit goes through ApplyBit on a register value read beforehand.
 */
using System.Buffers.Binary;
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcControl.Modbus;

public static class ModbusValueCodec
{
    /// <summary>
    /// The 32-bit types span two consecutive registers; every other type, including Coil, uses one.
    /// </summary>
    public static int GetRegisterCount(ModbusDataType dataType) =>
        dataType is ModbusDataType.Int32 or ModbusDataType.UInt32 or ModbusDataType.Float32 ? 2 : 1;

    public static double DecodeRegisters(ReadOnlySpan<ushort> registers, ModbusChannelDefinition definition)
    {
        int registerCount = GetRegisterCount(definition.DataType);
        if (registers.Length < registerCount)
            throw new ArgumentException("Not enough registers to decode the Modbus value.", nameof(registers));

        Span<byte> bytes = stackalloc byte[4];
        for (int registerOffset = 0; registerOffset < registerCount; registerOffset++)
        {
            // Buffer slot 0 always receives the high word. With LowWordFirst the registers are
            // taken in reverse, so Int32 registers [0x0002, 0x0001] give 0x00010002, which is
            // 65538.
            int sourceIndex = definition.WordOrder == ModbusWordOrder.LowWordFirst
                ? registerCount - registerOffset - 1
                : registerOffset;
            ushort register = registers[sourceIndex];
            int target = registerOffset * 2;
            if (definition.ByteOrder == ModbusByteOrder.BigEndian)
            {
                bytes[target] = (byte)(register >> 8);
                bytes[target + 1] = (byte)register;
            }
            else
            {
                // Little-endian registers have their two bytes swapped before assembly, so 0x3412
                // contributes 0x12 0x34.
                bytes[target] = (byte)register;
                bytes[target + 1] = (byte)(register >> 8);
            }
        }

        // A non-negative BitIndex turns any data type into a bit channel that returns 0 or 1. Bit
        // 0 is the least significant bit of the whole assembled value, so for 32-bit types bits 16
        // to 31 lie in the high word.
        if (definition.BitIndex >= 0)
        {
            ValidateBitIndex(definition);
            uint bits = registerCount == 1
                ? BinaryPrimitives.ReadUInt16BigEndian(bytes)
                : BinaryPrimitives.ReadUInt32BigEndian(bytes);
            return (bits & (1u << definition.BitIndex)) != 0 ? 1 : 0;
        }

        // Coil tests the first register directly, so any nonzero register reads as 1 regardless of
        // byte order.
        return definition.DataType switch
        {
            ModbusDataType.Boolean => registers[0] != 0 ? 1 : 0,
            ModbusDataType.Int16 => BinaryPrimitives.ReadInt16BigEndian(bytes),
            ModbusDataType.UInt16 => BinaryPrimitives.ReadUInt16BigEndian(bytes),
            ModbusDataType.Int32 => BinaryPrimitives.ReadInt32BigEndian(bytes),
            ModbusDataType.UInt32 => BinaryPrimitives.ReadUInt32BigEndian(bytes),
            ModbusDataType.Float32 => BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32BigEndian(bytes)),
            _ => throw new ArgumentOutOfRangeException(nameof(definition.DataType))
        };
    }

    public static ushort[] EncodeRegisters(double rawValue, ModbusChannelDefinition definition)
    {
        // Setting one bit needs the register's current contents, which this method does not have;
        // ApplyBit handles that case.
        if (definition.BitIndex >= 0)
            throw new InvalidOperationException("A bit channel requires a read-modify-write operation.");

        int registerCount = GetRegisterCount(definition.DataType);
        Span<byte> bytes = stackalloc byte[4];
        switch (definition.DataType)
        {
            // Coil is written as a one-register unsigned value, so 1 becomes 0x0001.
            case ModbusDataType.Boolean:
            case ModbusDataType.UInt16:
                // Math.Round rounds halves to even by default, so 2.5 becomes 2. The checked cast
                // throws OverflowException for values outside the type, such as -1 or 70000 here.
                BinaryPrimitives.WriteUInt16BigEndian(bytes, checked((ushort)Math.Round(rawValue)));
                break;
            case ModbusDataType.Int16:
                BinaryPrimitives.WriteInt16BigEndian(bytes, checked((short)Math.Round(rawValue)));
                break;
            case ModbusDataType.UInt32:
                BinaryPrimitives.WriteUInt32BigEndian(bytes, checked((uint)Math.Round(rawValue)));
                break;
            case ModbusDataType.Int32:
                BinaryPrimitives.WriteInt32BigEndian(bytes, checked((int)Math.Round(rawValue)));
                break;
            case ModbusDataType.Float32:
                // The double is narrowed to single precision first, so digits beyond float
                // precision are lost.
                BinaryPrimitives.WriteInt32BigEndian(bytes, BitConverter.SingleToInt32Bits((float)rawValue));
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(definition.DataType));
        }

        var registers = new ushort[registerCount];
        // Applies the byte swap and the word order in the same way DecodeRegisters undoes them.
        for (int offset = 0; offset < registerCount; offset++)
        {
            int source = offset * 2;
            ushort register = definition.ByteOrder == ModbusByteOrder.BigEndian
                ? (ushort)((bytes[source] << 8) | bytes[source + 1])
                : (ushort)((bytes[source + 1] << 8) | bytes[source]);
            int targetIndex = definition.WordOrder == ModbusWordOrder.LowWordFirst
                ? registerCount - offset - 1
                : offset;
            registers[targetIndex] = register;
        }

        return registers;
    }

    public static double ToRawValue(DeviceChannel channel, double ercValue)
    {
        var definition = channel.Modbus ?? throw new InvalidOperationException("Channel has no Modbus definition.");
        // Only analog actuators are scaled. With RawValueAtZero 0 and RawValueAtFullScale 10000, a
        // value of 0.25 becomes 2500, and inputs outside 0 to 1 are clamped first. Other channel
        // types pass through unchanged.
        if (channel.ResourceType == ResourceType.Actuator)
        {
            double clamped = Math.Clamp(ercValue, 0d, 1d);
            return definition.RawValueAtZero +
                   clamped * (definition.RawValueAtFullScale - definition.RawValueAtZero);
        }

        return ercValue;
    }

    public static object ToErcValue(DeviceChannel channel, double rawValue)
    {
        var definition = channel.Modbus ?? throw new InvalidOperationException("Channel has no Modbus definition.");
        // Sensors become integers from 0 to 32767, actuators become doubles from 0 to 1, and
        // everything else becomes a rounded int clamped to the int range. The boxed type therefore
        // depends on the resource type.
        if (channel.ResourceType == ResourceType.Sensor)
            return NormalizeSensor(rawValue, definition);

        if (channel.ResourceType == ResourceType.Actuator)
            return NormalizeActuator(rawValue, definition);

        return (int)Math.Round(Math.Clamp(rawValue, int.MinValue, int.MaxValue));
    }

    public static uint ApplyBit(uint registerValue, ModbusChannelDefinition definition, bool value)
    {
        ValidateBitIndex(definition);
        uint mask = 1u << definition.BitIndex;
        // Sets or clears only the masked bit, so register 0x0004 with bit 0 set becomes 0x0005.
        return value ? registerValue | mask : registerValue & ~mask;
    }

    /// <summary>
    /// Scales the 0 to 1 fraction to short.MaxValue. Raw 2500 on a 0 to 10000 range gives 0.25
    /// times 32767, which rounds to 8192.
    /// </summary>
    private static int NormalizeSensor(double rawValue, ModbusChannelDefinition definition) =>
        (int)Math.Round(Normalize(rawValue, definition) * short.MaxValue);

    private static double NormalizeActuator(double rawValue, ModbusChannelDefinition definition) =>
        Normalize(rawValue, definition);

    private static double Normalize(double rawValue, ModbusChannelDefinition definition)
    {
        // A reversed range works because the span turns negative: with zero at 10000 and full
        // scale at 0, raw 2500 maps to 0.75. An empty span yields 0 instead of dividing by zero.
        double span = definition.RawValueAtFullScale - definition.RawValueAtZero;
        return span == 0 ? 0 : Math.Clamp((rawValue - definition.RawValueAtZero) / span, 0d, 1d);
    }

    private static void ValidateBitIndex(ModbusChannelDefinition definition)
    {
        // A 16-bit type allows bits 0 to 15, and a 32-bit type allows 0 to 31.
        int maxBitIndex = GetRegisterCount(definition.DataType) * 16 - 1;
        if (definition.BitIndex < 0 || definition.BitIndex > maxBitIndex)
            throw new ArgumentOutOfRangeException(nameof(definition.BitIndex),
                $"Bit index must be between 0 and {maxBitIndex} for {definition.DataType}.");
    }
}
