/*
 * Stand-in for the Modbus library's TCP master (NModbus): ModbusFactory, IModbusMaster and
 * SlaveException. It frames requests with the MBAP header (transaction id, protocol 0, length, unit
 * id) and handles function codes 1, 2, 3, 4, 5, 6, 15 and 16. A unit's exception answer is thrown
 * as SlaveException; a closed connection or an answer that does not match the request is an
 * IOException; a read timeout comes from the stream.
 */
using NModbus.IO;

namespace NModbus;

public class SlaveException : Exception
{
  public SlaveException(byte functionCode, byte slaveExceptionCode)
    : base($"Modbus unit answered function {functionCode} with exception code {slaveExceptionCode}.")
  {
    FunctionCode = functionCode;
    SlaveExceptionCode = slaveExceptionCode;
  }

  public byte FunctionCode { get; }
  public byte SlaveExceptionCode { get; }
}

public interface IModbusTransport
{
  int ReadTimeout { get; set; }
  int WriteTimeout { get; set; }
  /// <summary>How many times a timed-out request is sent again.</summary>
  int Retries { get; set; }
}

public interface IModbusMaster : IDisposable
{
  IModbusTransport Transport { get; }
  bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
  bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
  ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
  ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
  void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value);
  void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value);
  void WriteMultipleCoils(byte slaveAddress, ushort startAddress, bool[] data);
  void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data);
}

public class ModbusFactory
{
  public IModbusMaster CreateIpMaster(IStreamResource streamResource) => new ModbusIpMaster(streamResource);
}

internal sealed class ModbusIpMaster : IModbusMaster, IModbusTransport
{
  private readonly IStreamResource _stream;
  private readonly object _lock = new();
  private ushort _transactionId;

  public ModbusIpMaster(IStreamResource stream)
  {
    _stream = stream;
  }

  public IModbusTransport Transport => this;

  public int ReadTimeout
  {
    get => _stream.ReadTimeout;
    set => _stream.ReadTimeout = value;
  }

  public int WriteTimeout
  {
    get => _stream.WriteTimeout;
    set => _stream.WriteTimeout = value;
  }

  /// <summary>
  /// This starts at 0, so a timed-out request is not sent again until a caller sets it. NModbus
  /// starts its transports with 3 retries.
  /// </summary>
  public int Retries { get; set; }

  /// <summary>
  /// NModbus throws ArgumentException when numberOfPoints is zero or above its limit for the
  /// function (2000 bits, 125 registers). This stub sends any count. With zero, it returns an empty
  /// array if the unit answers with a zero byte count.
  /// </summary>
  public bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints) =>
    ReadBits(1, slaveAddress, startAddress, numberOfPoints);

  public bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints) =>
    ReadBits(2, slaveAddress, startAddress, numberOfPoints);

  public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints) =>
    ReadRegisters(3, slaveAddress, startAddress, numberOfPoints);

  public ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints) =>
    ReadRegisters(4, slaveAddress, startAddress, numberOfPoints);

  public void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value) =>
    Execute(slaveAddress, [5, .. Word(coilAddress), .. Word(value ? (ushort)0xFF00 : (ushort)0)]);

  public void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value) =>
    Execute(slaveAddress, [6, .. Word(registerAddress), .. Word(value)]);

  public void WriteMultipleCoils(byte slaveAddress, ushort startAddress, bool[] data)
  {
    var packed = new byte[(data.Length + 7) / 8];
    for (int i = 0; i < data.Length; i++)
    {
      if (data[i])
      {
        packed[i / 8] |= (byte)(1 << (i % 8));
      }
    }
    Execute(slaveAddress, [15, .. Word(startAddress), .. Word((ushort)data.Length), (byte)packed.Length, .. packed]);
  }

  public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data) =>
    Execute(slaveAddress, [16, .. Word(startAddress), .. Word((ushort)data.Length), (byte)(data.Length * 2), .. data.SelectMany(Word)]);

  private bool[] ReadBits(byte function, byte unit, ushort start, ushort count)
  {
    byte[] pdu = Execute(unit, [function, .. Word(start), .. Word(count)]);
    CheckByteCount(pdu, (count + 7) / 8);
    var result = new bool[count];
    for (int i = 0; i < count; i++)
    {
      result[i] = (pdu[2 + i / 8] & (1 << (i % 8))) != 0;
    }
    return result;
  }

  private ushort[] ReadRegisters(byte function, byte unit, ushort start, ushort count)
  {
    byte[] pdu = Execute(unit, [function, .. Word(start), .. Word(count)]);
    CheckByteCount(pdu, count * 2);
    var result = new ushort[count];
    for (int i = 0; i < count; i++)
    {
      result[i] = (ushort)((pdu[2 + 2 * i] << 8) | pdu[3 + 2 * i]);
    }
    return result;
  }

  private static void CheckByteCount(byte[] pdu, int expected)
  {
    if (pdu.Length < 2 || pdu[1] != expected || pdu.Length != 2 + expected)
    {
      throw new IOException($"Modbus answer carries {pdu.Length - 2} data bytes, expected {expected}.");
    }
  }

  /// <summary>Sends one request PDU and returns the answer PDU (function code first).</summary>
  private byte[] Execute(byte unit, byte[] pdu)
  {
    lock (_lock)
    {
      for (int attempt = 0; ; attempt++)
      {
        // Only timeouts are retried here. NModbus also sends the request again after an
        // IOException or a malformed answer, and it waits and retries when the unit reports that
        // it is busy.
        try
        {
          return Exchange(unit, pdu);
        }
        catch (Exception e) when (attempt < Retries && IsTimeout(e))
        {
          _stream.DiscardInBuffer();
        }
      }
    }
  }

  private byte[] Exchange(byte unit, byte[] pdu)
  {
    ushort transactionId = ++_transactionId;
    byte[] frame = [.. Word(transactionId), 0, 0, .. Word((ushort)(pdu.Length + 1)), unit, .. pdu];
    _stream.Write(frame, 0, frame.Length);

    byte[] header = ReadExactly(7);
    ushort answerId = (ushort)((header[0] << 8) | header[1]);
    int length = (header[4] << 8) | header[5];
    if (length < 2 || length > 254)
    {
      throw new IOException($"Modbus answer declares invalid length {length}.");
    }
    byte[] answer = ReadExactly(length - 1);
    // Any mismatch fails the call here. NModbus's IP transport instead skips an answer that
    // carries a recent older transaction id and reads again.
    if (answerId != transactionId || header[6] != unit)
    {
      throw new IOException($"Modbus answer for transaction {answerId}, unit {header[6]} does not match request {transactionId}, unit {unit}.");
    }
    if (answer[0] == (pdu[0] | 0x80))
    {
      throw new SlaveException(pdu[0], answer.Length > 1 ? answer[1] : (byte)0);
    }
    if (answer[0] != pdu[0])
    {
      throw new IOException($"Modbus answer has function code {answer[0]}, expected {pdu[0]}.");
    }
    if (pdu[0] is 5 or 6 or 15 or 16 && (answer.Length != 5 || !answer.AsSpan(1, 4).SequenceEqual(pdu.AsSpan(1, 4))))
    {
      throw new IOException("Modbus write answer does not echo the request.");
    }
    return answer;
  }

  private byte[] ReadExactly(int count)
  {
    var buffer = new byte[count];
    int read = 0;
    while (read < count)
    {
      int n = _stream.Read(buffer, read, count - read);
      if (n == 0)
      {
        throw new IOException("The Modbus connection was closed.");
      }
      read += n;
    }
    return buffer;
  }

  private static bool IsTimeout(Exception exception)
  {
    for (Exception? current = exception; current != null; current = current.InnerException)
    {
      if (current is TimeoutException || current is System.Net.Sockets.SocketException { SocketErrorCode: System.Net.Sockets.SocketError.TimedOut })
      {
        return true;
      }
    }
    return false;
  }

  private static byte[] Word(ushort value) => [(byte)(value >> 8), (byte)value];

  public void Dispose() => _stream.Dispose();
}
