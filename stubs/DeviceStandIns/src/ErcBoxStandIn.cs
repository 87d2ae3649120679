/*
 * Stands in for an ERC box (I/O, SBus, DMX or media box) on loopback UDP, speaking the datagram
 * layout of Calvavio.ExternalUdpInterface.UdpBoxMessage and the discovery exchange described in
 * 014's UdpBoxManager. It answers a Status request with its description (box type, version,
 * flags, hardware id, nodes), takes identify and set-IP requests, acknowledges Configuration,
 * MultiNodeConfiguration, MediaServerDescription, Command and CompactMessageForNode messages with
 * ResultOk and the same
 * MessageId, keeps the last DMX frame (ErcDmxOwl), and can send an ErcLink update (input state)
 * to the manager that talked to it last.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Calvavio.ExternalUdpInterface;

namespace Calvavio.DeviceStandIns;

public sealed class ErcBoxStandIn : IDisposable
{
  private readonly UdpClient _udp;
  private readonly CancellationTokenSource _cts = new();
  private readonly string _hardwareId;
  private readonly byte _boxType;
  private IPEndPoint? _manager;

  /// <param name="boxType">The DeviceType value the box reports (e.g. 32 for an I/O box).</param>
  /// <param name="port">The loopback port to listen on (0: one the system chooses).</param>
  public ErcBoxStandIn(string hardwareId, byte boxType, byte version = 1, int port = 0)
  {
    _udp = new(new IPEndPoint(IPAddress.Loopback, port));
    _hardwareId = hardwareId;
    _boxType = boxType;
    Version = version;
    _ = ReceiveLoopAsync(_cts.Token);
  }

  public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;
  public byte Version { get; }
  public bool IsIndicating { get; private set; }
  public IPAddress? FixedIpAddress { get; private set; }
  /// <summary>Acknowledged messages (configuration and commands), in arrival order.</summary>
  public ConcurrentQueue<UdpBoxMessage> Acknowledged { get; } = new();
  public byte[]? LastDmxFrame { get; private set; }
  public int DmxFrameCount { get; private set; }

  /// <summary>Sends an ErcLink message (e.g. one state byte per input) to the manager.</summary>
  public void SendErcLink(byte[] data)
  {
    if (_manager != null)
    {
      Send(new UdpBoxMessage { MessageType = UdpPacketMessageType.ErcLink, Data = data }, _manager);
    }
  }

  public void Dispose()
  {
    _cts.Cancel();
    _udp.Dispose();
  }

  private async Task ReceiveLoopAsync(CancellationToken token)
  {
    while (!token.IsCancellationRequested)
    {
      UdpReceiveResult result;
      try
      {
        result = await _udp.ReceiveAsync(token);
      }
      catch (OperationCanceledException)
      {
        return;
      }
      catch (ObjectDisposedException)
      {
        return;
      }
      catch (SocketException)
      {
        continue;
      }
      if (UdpBoxMessage.TryParse(result.Buffer, out var message))
      {
        _manager = result.RemoteEndPoint;
        Handle(message, result.RemoteEndPoint);
      }
    }
  }

  private void Handle(UdpBoxMessage message, IPEndPoint sender)
  {
    switch (message.MessageType)
    {
      case UdpPacketMessageType.Status:
        HandleRequest(message.Data);
        Send(new UdpBoxMessage { MessageType = UdpPacketMessageType.Status, Data = Describe() }, sender);
        break;
      case UdpPacketMessageType.Configuration:
      case UdpPacketMessageType.MultiNodeConfiguration:
      case UdpPacketMessageType.MediaServerDescription:
      case UdpPacketMessageType.Command:
      case UdpPacketMessageType.CompactMessageForNode:
        Acknowledged.Enqueue(message);
        Send(new UdpBoxMessage { MessageType = UdpPacketMessageType.ResultOk, MessageId = message.MessageId }, sender);
        break;
      case UdpPacketMessageType.ErcDmxOwl:
        LastDmxFrame = message.Data;
        DmxFrameCount++;
        break;
    }
  }

  private void HandleRequest(byte[] data)
  {
    if (data.Length >= 2 && data[0] == 1)
    {
      IsIndicating = data[1] != 0;
    }
    else if (data.Length >= 5 && data[0] == 3)
    {
      var address = new IPAddress(data.AsSpan(1, 4));
      FixedIpAddress = address.Equals(IPAddress.Any) ? null : address;
    }
  }

  private byte[] Describe()
  {
    var id = Encoding.ASCII.GetBytes(_hardwareId);
    var flags = (byte)((FixedIpAddress != null ? 1 : 0) | (IsIndicating ? 2 : 0));
    return [_boxType, Version, flags, (byte)id.Length, .. id, 0];
  }

  private void Send(UdpBoxMessage message, IPEndPoint endPoint)
  {
    try
    {
      _udp.Send(message.ToBytes(), endPoint);
    }
    catch (Exception e) when (e is SocketException or ObjectDisposedException)
    {
    }
  }
}
