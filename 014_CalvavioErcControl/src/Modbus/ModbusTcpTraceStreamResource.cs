/*
 * Wraps a Modbus TCP stream so the most recent request frame and the bytes that answered it can be
 * read back for diagnostics. Every Write replaces the stored request and empties the response
 * buffer, and every later Read appends what arrives, so the pair always describes the latest
 * exchange. GetLastExchange copies both under the same lock that Read and Write use. The returned
 * ModbusTcpExchange decodes the standard MBAP header and PDU into readable text. All other members
 * pass straight through to the wrapped resource.
 */
using NModbus.IO;

namespace Calvavio.ErcControl.Modbus;

internal sealed class ModbusTcpTraceStreamResource : IStreamResource
{
    private IStreamResource _inner;
    private readonly object _traceLock = new();
    /// <summary>
    /// Starts empty, so an exchange taken before any Write reports that no request was captured.
    /// </summary>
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

    public void DiscardInBuffer() => _inner.DiscardInBuffer();

    /// <summary>
    /// Bytes are appended only after the inner read succeeds. A closed connection is reported as
    /// zero bytes read, the usual end-of-stream signal, rather than as an exception.
    /// </summary>
    public int Read(byte[] buffer, int offset, int count)
    {
        int bytesRead;

        try
        {
            bytesRead = _inner.Read(buffer, offset, count);
        }
        catch (System.IO.IOException exception) when (IsConnectionClosed(exception))
        {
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

    /// <summary>
    /// Walks the whole InnerException chain, because the socket error may be wrapped one or more
    /// levels inside the IOException.
    /// </summary>
    private static bool IsConnectionClosed(Exception exception)
    {
        for (Exception? current = exception; current is not null; current = current.InnerException)
            if (current is System.Net.Sockets.SocketException { SocketErrorCode: System.Net.Sockets.SocketError.NetworkReset or System.Net.Sockets.SocketError.ConnectionAborted or System.Net.Sockets.SocketError.ConnectionReset or System.Net.Sockets.SocketError.NotConnected or System.Net.Sockets.SocketError.Shutdown })
                return true;
        return false;
    }

    public void Write(byte[] buffer, int offset, int count)
    {
        lock (_traceLock)
        {
            // Clearing the response here, before the request is sent, keeps bytes from an earlier
            // exchange from being paired with this request.
            _lastRequest = buffer.AsSpan(offset, count).ToArray();
            _lastResponse.Clear();
        }

        _inner.Write(buffer, offset, count);
    }

    public ModbusTcpExchange GetLastExchange()
    {
        lock (_traceLock)
        {
            // Copies both arrays, so callers can keep the snapshot while later traffic overwrites
            // the buffers.
            return new ModbusTcpExchange(_lastRequest.ToArray(), _lastResponse.ToArray());
        }
    }

    public void Dispose() => _inner.Dispose();
}

internal sealed record ModbusTcpExchange(byte[] Request, byte[] Response)
{
    /// <summary>
    /// The MBAP length field at offset 4 counts the bytes after the first six. A read reply for two
    /// registers declares 7, so it is complete at 13 bytes.
    /// </summary>
    public bool HasCompleteResponse =>
        Response.Length >= 6 && Response.Length >= 6 + ReadUInt16(Response, 4);

    public string RequestFrame => FormatFrame(Request);

    public string ResponseFrame => FormatFrame(Response);

    public string RequestDescription => DescribeFrame(Request, response: false);

    public string ResponseDescription => DescribeFrame(Response, response: true);

    private static string DescribeFrame(byte[] frame, bool response)
    {
        if (frame.Length == 0)
            return response ? "no response" : "no request captured";

        // Eight bytes cover the seven-byte MBAP header plus the function code, which is the
        // minimum needed for the header text.
        if (frame.Length < 8)
            return $"incomplete frame ({frame.Length} bytes)";

        ushort transactionId = ReadUInt16(frame, 0);
        ushort declaredLength = ReadUInt16(frame, 4);
        byte unitId = frame[6];
        byte functionCode = frame[7];
        string header =
            $"TxId={transactionId}, UnitId={unitId}, Function={functionCode} ({GetFunctionName(functionCode)}), DeclaredLength={declaredLength}";

        // A function code with bit 0x80 set marks an exception reply, whose only data byte is the
        // exception code.
        if (response && (functionCode & 0x80) != 0)
        {
            return frame.Length >= 9 ? $"{header}, ExceptionCode={frame[8]}" : header;
        }

        // Read replies carry a byte count followed by data instead of an address, so they are
        // described before the address and quantity parsing below.
        if (response && functionCode is 1 or 2 or 3 or 4)
        {
            return frame.Length >= 9
                ? $"{header}, ByteCount={frame[8]}, DataBytes={Math.Max(0, frame.Length - 9)}"
                : header;
        }

        if (frame.Length < 12)
            return header;

        ushort address = ReadUInt16(frame, 8);
        ushort quantityOrValue = ReadUInt16(frame, 10);
        return functionCode switch
        {
            1 or 2 or 3 or 4 => $"{header}, Address={address}, Quantity={quantityOrValue}",
            5 => $"{header}, Address={address}, Value=0x{quantityOrValue:X4}",
            6 => $"{header}, Address={address}, Value={quantityOrValue} (0x{quantityOrValue:X4})",
            15 or 16 when !response && frame.Length >= 13 =>
                $"{header}, Address={address}, Quantity={quantityOrValue}, ByteCount={frame[12]}",
            15 or 16 => $"{header}, Address={address}, Quantity={quantityOrValue}",
            _ => header
        };
    }

    private static string GetFunctionName(byte functionCode)
    {
        // Masking with 0x7F names an exception reply by its original function, so 0x83 reads as
        // Read Holding Registers.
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

    /// <summary>
    /// Modbus fields are big-endian, so bytes 0x12 0x34 give 0x1234.
    /// </summary>
    private static ushort ReadUInt16(byte[] bytes, int offset) =>
        (ushort)((bytes[offset] << 8) | bytes[offset + 1]);

    /// <summary>
    /// Renders bytes as space-separated hex pairs, such as 00 01 00 00.
    /// </summary>
    private static string FormatFrame(byte[] frame) =>
        frame.Length == 0 ? "<none>" : BitConverter.ToString(frame).Replace('-', ' ');
}
