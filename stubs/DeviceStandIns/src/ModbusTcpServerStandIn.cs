/*
 * Stands in for a Modbus TCP gateway: a Modbus TCP server on loopback with coils, discrete inputs,
 * holding registers and input registers kept in memory (one table shared by all unit ids). It
 * answers function codes 1, 2, 3, 4, 5, 6, 15 and 16; another function code gets exception 1
 * (illegal function), a range past the table exception 2, a bad quantity or value exception 3.
 */
using System.Net;
using System.Net.Sockets;

namespace Calvavio.DeviceStandIns;

public sealed class ModbusTcpServerStandIn : IDisposable
{
  private const int TableSize = 65536;
  private readonly TcpListener _listener;
  private readonly CancellationTokenSource _cts = new();
  private readonly object _lock = new();

  public bool[] Coils { get; } = new bool[TableSize];
  public bool[] DiscreteInputs { get; } = new bool[TableSize];
  public ushort[] HoldingRegisters { get; } = new ushort[TableSize];
  public ushort[] InputRegisters { get; } = new ushort[TableSize];

  /// <summary>Number of requests answered so far.</summary>
  public int RequestCount { get; private set; }

  /// <param name="port">0 picks a free port (see Port).</param>
  public ModbusTcpServerStandIn(int port = 0)
  {
    _listener = new TcpListener(IPAddress.Loopback, port);
    _listener.Start();
    _ = AcceptLoopAsync(_cts.Token);
  }

  public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

  public void Dispose()
  {
    _cts.Cancel();
    _listener.Stop();
  }

  private async Task AcceptLoopAsync(CancellationToken token)
  {
    while (!token.IsCancellationRequested)
    {
      TcpClient client;
      try
      {
        client = await _listener.AcceptTcpClientAsync(token);
      }
      catch (Exception)
      {
        return;
      }
      _ = ServeAsync(client, token);
    }
  }

  private async Task ServeAsync(TcpClient client, CancellationToken token)
  {
    using (client)
    {
      var stream = client.GetStream();
      var header = new byte[7];
      try
      {
        while (!token.IsCancellationRequested)
        {
          await stream.ReadExactlyAsync(header, token);
          int length = (header[4] << 8) | header[5];
          var pdu = new byte[Math.Max(0, length - 1)];
          await stream.ReadExactlyAsync(pdu, token);
          byte[] answer = Handle(pdu);
          byte[] frame = [header[0], header[1], 0, 0, (byte)((answer.Length + 1) >> 8), (byte)(answer.Length + 1), header[6], .. answer];
          await stream.WriteAsync(frame, token);
        }
      }
      catch (Exception)
      {
        // The client went away or the server stopped.
      }
    }
  }

  private byte[] Handle(byte[] pdu)
  {
    if (pdu.Length < 5)
    {
      return Exception(pdu.Length > 0 ? pdu[0] : (byte)0, 3);
    }
    byte function = pdu[0];
    int address = Word(pdu, 1);
    int quantity = Word(pdu, 3);
    lock (_lock)
    {
      RequestCount++;
      switch (function)
      {
        case 1:
        case 2:
          {
            if (quantity < 1 || quantity > 2000) return Exception(function, 3);
            if (address + quantity > TableSize) return Exception(function, 2);
            var table = function == 1 ? Coils : DiscreteInputs;
            var bytes = new byte[(quantity + 7) / 8];
            for (int i = 0; i < quantity; i++)
              if (table[address + i]) bytes[i / 8] |= (byte)(1 << (i % 8));
            return [function, (byte)bytes.Length, .. bytes];
          }
        case 3:
        case 4:
          {
            if (quantity < 1 || quantity > 125) return Exception(function, 3);
            if (address + quantity > TableSize) return Exception(function, 2);
            var table = function == 3 ? HoldingRegisters : InputRegisters;
            var bytes = new byte[quantity * 2];
            for (int i = 0; i < quantity; i++)
            {
              bytes[2 * i] = (byte)(table[address + i] >> 8);
              bytes[2 * i + 1] = (byte)table[address + i];
            }
            return [function, (byte)bytes.Length, .. bytes];
          }
        case 5:
          if (quantity != 0xFF00 && quantity != 0) return Exception(function, 3);
          Coils[address] = quantity == 0xFF00;
          return pdu[..5];
        case 6:
          HoldingRegisters[address] = (ushort)quantity;
          return pdu[..5];
        case 15:
          {
            // The byte count in pdu[5] is never compared with (quantity + 7) / 8, and only a PDU
            // too short for the coil bytes is refused; the Modbus specification has a server
            // answer exception 3 when that count disagrees.
            if (quantity < 1 || quantity > 1968 || pdu.Length < 6 + (quantity + 7) / 8) return Exception(function, 3);
            if (address + quantity > TableSize) return Exception(function, 2);
            for (int i = 0; i < quantity; i++)
              Coils[address + i] = (pdu[6 + i / 8] & (1 << (i % 8))) != 0;
            return pdu[..5];
          }
        case 16:
          {
            // As with function 15, the byte count in pdu[5] is not checked against quantity * 2,
            // which the Modbus specification requires, and only a PDU too short for the register
            // values is refused.
            if (quantity < 1 || quantity > 123 || pdu.Length < 6 + quantity * 2) return Exception(function, 3);
            if (address + quantity > TableSize) return Exception(function, 2);
            for (int i = 0; i < quantity; i++)
              HoldingRegisters[address + i] = (ushort)Word(pdu, 6 + 2 * i);
            return pdu[..5];
          }
        default:
          return Exception(function, 1);
      }
    }
  }

  private static byte[] Exception(byte function, byte code) => [(byte)(function | 0x80), code];

  private static int Word(byte[] bytes, int offset) => (bytes[offset] << 8) | bytes[offset + 1];
}
