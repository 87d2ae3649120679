using System.Net.Sockets;
using NModbus.IO;

namespace Calvavio.ErcControl.Modbus;

/// <summary>
/// Records raw Modbus TCP frames for diagnostics.
/// </summary>
internal sealed class ModbusTcpTraceStreamResource : IStreamResource
{
	private readonly IStreamResource _inner;
	private readonly object _traceLock = new();

	private byte[] _lastRequest = [];
	private readonly List<byte> _lastResponse = [];

	public ModbusTcpTraceStreamResource(IStreamResource inner)
	{
		_inner = inner;
	}

	public int InfiniteTimeout => _inner.InfiniteTimeout;

	public int ReadTimeout
	{
		get => _inner.ReadTimeout;
		set => _inner.ReadTimeout = value;
	}

	public int WriteTimeout
	{
		get => _inner.WriteTimeout;
		set => _inner.WriteTimeout = value;
	}

	public void DiscardInBuffer()
	{
		_inner.DiscardInBuffer();
	}

	public int Read(byte[] buffer, int offset, int count)
	{
		int bytesRead;
		try
		{
			bytesRead = _inner.Read(buffer, offset, count);
		}
		catch (IOException exception) when (IsConnectionClosed(exception))
		{
			// A controller that closes the socket is reported as a zero-length
			// read, so it is handled as a normal disconnect rather than as an
			// internal error.
			return 0;
		}

		if (bytesRead > 0)
		{
			lock (_traceLock)
			{
				_lastResponse.AddRange(buffer.AsSpan(offset, bytesRead).ToArray());
			}
		}

		return bytesRead;
	}

	private static bool IsConnectionClosed(Exception exception)
	{
		for (var current = exception; current is not null; current = current.InnerException)
		{
			if (current is SocketException socketException && socketException.SocketErrorCode is
				SocketError.NetworkReset or
				SocketError.ConnectionAborted or
				SocketError.ConnectionReset or
				SocketError.NotConnected or
				SocketError.Shutdown)
			{
				return true;
			}
		}

		return false;
	}

	public void Write(byte[] buffer, int offset, int count)
	{
		lock (_traceLock)
		{
			_lastRequest = buffer.AsSpan(offset, count).ToArray();
			_lastResponse.Clear();
		}

		_inner.Write(buffer, offset, count);
	}

	public ModbusTcpExchange GetLastExchange()
	{
		lock (_traceLock)
			return new ModbusTcpExchange(_lastRequest.ToArray(), [.. _lastResponse]);
	}

	public void Dispose()
	{
		_inner.Dispose();
	}
}

/// <summary>
/// Snapshot of the latest raw Modbus TCP request and response frames.
/// </summary>
internal sealed record ModbusTcpExchange(byte[] Request, byte[] Response)
{
	/// <summary>
	/// The MBAP header declares the number of bytes after its length field.
	/// A complete frame therefore needs the six header bytes up to and
	/// including the length field plus the declared number of bytes.
	/// </summary>
	public bool HasCompleteResponse =>
		Response.Length >= 6 &&
		Response.Length >= 6 + ReadUInt16(Response, 4);

	public string RequestFrame => FormatFrame(Request);

	public string ResponseFrame => FormatFrame(Response);

	public string RequestDescription => DescribeFrame(Request, response: false);

	public string ResponseDescription => DescribeFrame(Response, response: true);

	private static string DescribeFrame(byte[] frame, bool response)
	{
		if (frame.Length == 0)
			return response ? "no response" : "no request captured";

		if (frame.Length < 8)
			return $"incomplete frame ({frame.Length} bytes)";

		var transactionId = ReadUInt16(frame, 0);
		var declaredLength = ReadUInt16(frame, 4);
		var unitId = frame[6];
		var functionCode = frame[7];
		var commonMetadata =
			$"TxId={transactionId}, UnitId={unitId}, Function={functionCode} ({GetFunctionName(functionCode)}), DeclaredLength={declaredLength}";

		if (response && (functionCode & 0x80) != 0)
		{
			return frame.Length >= 9
				? $"{commonMetadata}, ExceptionCode={frame[8]}"
				: commonMetadata;
		}

		if (response && functionCode is 1 or 2 or 3 or 4)
		{
			return frame.Length >= 9
				? $"{commonMetadata}, ByteCount={frame[8]}, DataBytes={Math.Max(0, frame.Length - 9)}"
				: commonMetadata;
		}

		// Request PDU after the seven-byte MBAP header:
		// FC, address, quantity/value. For FC15/16 a byte count follows.
		if (frame.Length < 12)
			return commonMetadata;

		var address = ReadUInt16(frame, 8);
		var valueOrQuantity = ReadUInt16(frame, 10);
		return functionCode switch
		{
			1 or 2 or 3 or 4 => $"{commonMetadata}, Address={address}, Quantity={valueOrQuantity}",
			5 => $"{commonMetadata}, Address={address}, Value=0x{valueOrQuantity:X4}",
			6 => $"{commonMetadata}, Address={address}, Value={valueOrQuantity} (0x{valueOrQuantity:X4})",
			15 or 16 when !response && frame.Length >= 13 => $"{commonMetadata}, Address={address}, Quantity={valueOrQuantity}, ByteCount={frame[12]}",
			15 or 16 => $"{commonMetadata}, Address={address}, Quantity={valueOrQuantity}",
			_ => commonMetadata
		};
	}

	private static string GetFunctionName(byte functionCode)
	{
		return (functionCode & 0x7F) switch
		{
			1 => "Read Coils",
			2 => "Read Discrete Inputs",
			3 => "Read Holding Registers",
			4 => "Read Input Registers",
			5 => "Write Single Coil",
			6 => "Write Single Holding Register",
			15 => "Write Multiple Coils",
			16 => "Write Multiple Holding Registers",
			_ => "Unknown"
		};
	}

	private static ushort ReadUInt16(byte[] bytes, int offset)
	{
		return (ushort)((bytes[offset] << 8) | bytes[offset + 1]);
	}

	private static string FormatFrame(byte[] frame)
	{
		return frame.Length == 0 ? "<none>" : BitConverter.ToString(frame).Replace('-', ' ');
	}
}
