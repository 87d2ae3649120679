/*
 * Stands in for a Robot Electronics ETH484 relay/IO board on loopback TCP, answering the one-byte
 * commands the 014 driver sends, one command per read: 0x20/0x21 (pin, pulse) switch a relay on/off
 * and answer 0; 0x24 answers the 16 output bits (high byte first); 0x25 answers two bytes, the
 * second holding the 8 input bits; 0x32 (channel) answers a 16-bit analogue value (high byte first).
 */
using System.Net;
using System.Net.Sockets;

namespace Calvavio.DeviceStandIns;

public sealed class Eth484StandIn : IDisposable
{
  private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
  private readonly CancellationTokenSource _cts = new();

  public Eth484StandIn()
  {
    _listener.Start();
    _ = AcceptLoopAsync(_cts.Token);
  }

  public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
  /// <summary>Relay states by the board's pin number (1-16).</summary>
  public bool[] Relays { get; } = new bool[17];
  /// <summary>The 8 digital inputs, bit 0 = input 1.</summary>
  public byte Inputs { get; set; }
  public ushort[] AnalogueValues { get; } = new ushort[5];

  public void Dispose()
  {
    _cts.Cancel();
    _listener.Stop();
  }

  private async Task AcceptLoopAsync(CancellationToken token)
  {
    while (!token.IsCancellationRequested)
    {
      try
      {
        _ = ServeAsync(await _listener.AcceptTcpClientAsync(token), token);
      }
      catch (Exception)
      {
        return;
      }
    }
  }

  private async Task ServeAsync(TcpClient client, CancellationToken token)
  {
    using var _ = client;
    var stream = client.GetStream();
    var buffer = new byte[64];
    try
    {
      int read;
      while ((read = await stream.ReadAsync(buffer, token)) > 0)
      {
        await stream.WriteAsync(Answer(buffer.AsSpan(0, read).ToArray()), token);
      }
    }
    catch (Exception) when (token.IsCancellationRequested || client.Connected == false)
    {
    }
    catch (IOException)
    {
    }
  }

  private byte[] Answer(byte[] command)
  {
    switch (command[0])
    {
      case 0x20 or 0x21 when command.Length >= 2 && command[1] is >= 1 and <= 16:
        Relays[command[1]] = command[0] == 0x20;
        return [0];
      case 0x24:
        var bits = 0;
        for (var pin = 1; pin <= 16; pin++)
          bits |= Relays[pin] ? 1 << (pin - 1) : 0;
        return [(byte)(bits >> 8), (byte)bits];
      case 0x25:
        return [0, Inputs];
      case 0x32 when command.Length >= 2 && command[1] is >= 1 and <= 4:
        return [(byte)(AnalogueValues[command[1]] >> 8), (byte)AnalogueValues[command[1]]];
      default:
        return [1];
    }
  }
}
