/*
 * Stand-in for the Modbus library's stream layer (NModbus.IO): the byte stream a Modbus master
 * talks through, and its adapter over a connected TcpClient.
 */
using System.Net.Sockets;

namespace NModbus.IO;

public interface IStreamResource : IDisposable
{
  int InfiniteTimeout { get; }
  int ReadTimeout { get; set; }
  int WriteTimeout { get; set; }
  void DiscardInBuffer();
  int Read(byte[] buffer, int offset, int count);
  void Write(byte[] buffer, int offset, int count);
}

public class TcpClientAdapter : IStreamResource
{
  private readonly TcpClient _client;

  public TcpClientAdapter(TcpClient client)
  {
    _client = client;
  }

  public int InfiniteTimeout => Timeout.Infinite;

  public int ReadTimeout
  {
    get => _client.GetStream().ReadTimeout;
    set => _client.GetStream().ReadTimeout = value;
  }

  public int WriteTimeout
  {
    get => _client.GetStream().WriteTimeout;
    set => _client.GetStream().WriteTimeout = value;
  }

  /// <summary>Drops bytes already received, such as the rest of an answer that came too late.</summary>
  public void DiscardInBuffer()
  {
    var stream = _client.GetStream();
    var scratch = new byte[256];
    while (stream.DataAvailable && stream.Read(scratch, 0, scratch.Length) > 0)
    {
    }
  }

  public int Read(byte[] buffer, int offset, int count) => _client.GetStream().Read(buffer, offset, count);

  public void Write(byte[] buffer, int offset, int count) => _client.GetStream().Write(buffer, offset, count);

  public void Dispose() => _client.Dispose();
}
