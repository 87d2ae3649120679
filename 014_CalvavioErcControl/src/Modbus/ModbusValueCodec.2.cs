using System.Buffers.Binary;
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcControl.Modbus;

/// <summary>
/// Converts configured Modbus register values into ER-C numbers and back.
/// </summary>
public static class ModbusValueCodec
{
	/// <summary>
	/// Gets the number of 16-bit Modbus registers used by <paramref name="dataType"/>.
	/// </summary>
	/// <param name="dataType">The configured Modbus data type.</param>
	/// <returns>The register count.</returns>
	public static int GetRegisterCount(ModbusDataType dataType)
	{
		return dataType is ModbusDataType.Int32 or ModbusDataType.UInt32 or ModbusDataType.Float32
			? 2
			: 1;
	}

	/// <summary>
	/// Decodes the registers of one configured Modbus value.
	/// </summary>
	/// <param name="registers">The registers retrieved from the controller.</param>
	/// <param name="definition">The data type, byte order, and word order.</param>
	/// <returns>The ER-C numeric value of a non-bit channel.</returns>
	public static double DecodeRegisters(
		ReadOnlySpan<ushort> registers,
		ModbusChannelDefinition definition)
	{
		var registerCount = GetRegisterCount(definition.DataType);
		if (registers.Length < registerCount)
			throw new ArgumentException("Not enough registers to decode the Modbus value.", nameof(registers));

		Span<byte> data = stackalloc byte[4];
		for (var registerIndex = 0; registerIndex < registerCount; registerIndex++)
		{
			var registerSelection = definition.WordOrder == ModbusWordOrder.LowHigh
				? registerCount - registerIndex - 1
				: registerIndex;
			var register = registers[registerSelection];
			var offset = registerIndex * 2;
			if (definition.ByteOrder == ModbusByteOrder.BigEndian)
			{
				data[offset] = (byte)(register >> 8);
				data[offset + 1] = (byte)register;
			}
			else
			{
				data[offset] = (byte)register;
				data[offset + 1] = (byte)(register >> 8);
			}
		}

		if (definition.BitIndex >= 0)
		{
			ValidateBitIndex(definition);
			var integerValue = registerCount == 1
				? BinaryPrimitives.ReadUInt16BigEndian(data)
				: BinaryPrimitives.ReadUInt32BigEndian(data);
			return (integerValue & (1u << definition.BitIndex)) != 0 ? 1.0 : 0.0;
		}

		return definition.DataType switch
		{
			ModbusDataType.Coil => registers[0] != 0 ? 1.0 : 0.0,
			ModbusDataType.Int16 => BinaryPrimitives.ReadInt16BigEndian(data),
			ModbusDataType.UInt16 => BinaryPrimitives.ReadUInt16BigEndian(data),
			ModbusDataType.Int32 => BinaryPrimitives.ReadInt32BigEndian(data),
			ModbusDataType.UInt32 => BinaryPrimitives.ReadUInt32BigEndian(data),
			ModbusDataType.Float32 => BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32BigEndian(data)),
			_ => throw new ArgumentOutOfRangeException(nameof(definition.DataType)),
		};
	}

	/// <summary>
	/// Encodes a non-bit ER-C value into Modbus register values.
	/// </summary>
	/// <param name="rawValue">The raw value to encode.</param>
	/// <param name="definition">The data type, byte order, and word order.</param>
	/// <returns>The registers to write.</returns>
	public static ushort[] EncodeRegisters(double rawValue, ModbusChannelDefinition definition)
	{
		if (definition.BitIndex >= 0)
			throw new InvalidOperationException("A bit channel requires a read-modify-write operation.");

		var registerCount = GetRegisterCount(definition.DataType);
		Span<byte> bigEndian = stackalloc byte[4];
		switch (definition.DataType)
		{
			case ModbusDataType.Coil:
			case ModbusDataType.UInt16:
				BinaryPrimitives.WriteUInt16BigEndian(bigEndian, checked((ushort)Math.Round(rawValue)));
				break;
			case ModbusDataType.Int16:
				BinaryPrimitives.WriteInt16BigEndian(bigEndian, checked((short)Math.Round(rawValue)));
				break;
			case ModbusDataType.UInt32:
				BinaryPrimitives.WriteUInt32BigEndian(bigEndian, checked((uint)Math.Round(rawValue)));
				break;
			case ModbusDataType.Int32:
				BinaryPrimitives.WriteInt32BigEndian(bigEndian, checked((int)Math.Round(rawValue)));
				break;
			case ModbusDataType.Float32:
				BinaryPrimitives.WriteInt32BigEndian(bigEndian, BitConverter.SingleToInt32Bits((float)rawValue));
				break;
			default:
				throw new ArgumentOutOfRangeException(nameof(definition.DataType));
		}

		var registers = new ushort[registerCount];
		for (var sourceIndex = 0; sourceIndex < registerCount; sourceIndex++)
		{
			var offset = sourceIndex * 2;
			var bigEndianRegister = (ushort)((bigEndian[offset] << 8) | bigEndian[offset + 1]);
			var register = definition.ByteOrder == ModbusByteOrder.BigEndian
				? bigEndianRegister
				: (ushort)((bigEndian[offset + 1] << 8) | bigEndian[offset]);
			var target = definition.WordOrder == ModbusWordOrder.LowHigh
				? registerCount - sourceIndex - 1
				: sourceIndex;
			registers[target] = register;
		}

		return registers;
	}

	/// <summary>
	/// Converts an ER-C generic channel value to its configured raw value.
	/// </summary>
	/// <param name="channel">The generic ER-C device channel.</param>
	/// <param name="ercValue">The value sent to the channel.</param>
	/// <returns>The raw value written to or compared through Modbus.</returns>
	public static double ToRawValue(DeviceChannel channel, double ercValue)
	{
		var definition = channel.Modbus ?? throw new InvalidOperationException("Channel has no Modbus definition.");
		if (channel.ResourceType == ResourceType.Actuator)
		{
			var normalizedValue = Math.Clamp(ercValue, 0.0, 1.0);
			return definition.RawValueAtZero +
				   normalizedValue * (definition.RawValueAtFullScale - definition.RawValueAtZero);
		}

		return ercValue;
	}

	/// <summary>
	/// Converts a configured raw Modbus value to its generic ER-C channel value.
	/// </summary>
	/// <param name="channel">The generic ER-C device channel.</param>
	/// <param name="rawValue">The physical raw value read from or intended for the controller.</param>
	/// <returns>The ER-C channel value.</returns>
	public static object ToErcValue(DeviceChannel channel, double rawValue)
	{
		var definition = channel.Modbus ?? throw new InvalidOperationException("Channel has no Modbus definition.");

		if (channel.ResourceType == ResourceType.Sensor)
			return NormalizeSensor(rawValue, definition);
		if (channel.ResourceType == ResourceType.Actuator)
			return NormalizeActuator(rawValue, definition);

		return (int)Math.Round(Math.Clamp(rawValue, int.MinValue, int.MaxValue));
	}

	/// <summary>
	/// Applies a single bit to an already retrieved register value.
	/// </summary>
	/// <param name="registerValue">The current register value.</param>
	/// <param name="definition">The channel's bit definition.</param>
	/// <param name="value">The value to write. False clears the bit.</param>
	/// <returns>The modified register value.</returns>
	public static uint ApplyBit(
		uint registerValue,
		ModbusChannelDefinition definition,
		bool value)
	{
		ValidateBitIndex(definition);
		var mask = 1u << definition.BitIndex;
		return value ? registerValue | mask : registerValue & ~mask;
	}

	private static int NormalizeSensor(double rawValue, ModbusChannelDefinition definition)
	{
		var normalized = Normalize(rawValue, definition);
		return (int)Math.Round(normalized * short.MaxValue);
	}

	private static double NormalizeActuator(double rawValue, ModbusChannelDefinition definition)
	{
		return Normalize(rawValue, definition);
	}

	private static double Normalize(double rawValue, ModbusChannelDefinition definition)
	{
		var range = definition.RawValueAtFullScale - definition.RawValueAtZero;
		if (range == 0)
			return 0;

		return Math.Clamp((rawValue - definition.RawValueAtZero) / range, 0.0, 1.0);
	}

	private static void ValidateBitIndex(ModbusChannelDefinition definition)
	{
		var maximumBitIndex = GetRegisterCount(definition.DataType) * 16 - 1;
		if (definition.BitIndex < 0 || definition.BitIndex > maximumBitIndex)
			throw new ArgumentOutOfRangeException(
				nameof(definition.BitIndex),
				$"Bit index must be between 0 and {maximumBitIndex} for {definition.DataType}.");
	}
}
