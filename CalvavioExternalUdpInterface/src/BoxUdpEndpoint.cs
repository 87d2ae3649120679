/*
 * A PC box's side of the ERC box protocol over UDP (the layout of UdpBoxMessage, as 014's
 * UdpBoxManager and ErcBoxMedia speak it), shared by the Media Box and the Audio Box. It answers
 * the core's Status requests with its description (its box type, hardware id, and whether it is
 * identifying, which the core reads to end an identify), takes identify requests, and
 * acknowledges MediaServerDescription (the core's numeric id for this box and the core's host
 * name), which the core repeats while the box is in its project, as a configure request; GoodBye
 * is the unconfigure request.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Calvavio.ErcPrimitives.Types;

namespace Calvavio.ExternalUdpInterface;

public sealed class BoxUdpEndpoint(int port, DeviceType boxType, string hardwareId) : IDisposable
{
    private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Any, port));
    private bool _indicating;

    public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;

    public event Action<int, string>? ConfigureRequested;
    public event Action? UnconfigureRequested;
    public event Action<bool>? IdentifyRequested;

    public async Task RunAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            UdpReceiveResult result;
            try
            {
                result = await _udp.ReceiveAsync(token);
            }
            catch (SocketException)
            {
                continue;
            }
            if (UdpBoxMessage.TryParse(result.Buffer, out var message))
                Handle(message, result.RemoteEndPoint);
        }
    }

    private void Handle(UdpBoxMessage message, IPEndPoint sender)
    {
        switch (message.MessageType)
        {
            case UdpPacketMessageType.Status:
                if (message.Data.Length >= 2 && message.Data[0] == 1) IdentifyRequested?.Invoke(_indicating = message.Data[1] != 0);
                var id = Encoding.ASCII.GetBytes(hardwareId);
                Send(new UdpBoxMessage { MessageType = UdpPacketMessageType.Status, Data = [(byte)boxType, 1, (byte)(_indicating ? 2 : 0), (byte)id.Length, .. id, 0] }, sender);
                break;
            case UdpPacketMessageType.MediaServerDescription when message.Data.Length >= 2:
                Send(new UdpBoxMessage { MessageType = UdpPacketMessageType.ResultOk, MessageId = message.MessageId }, sender);
                var numericId = message.Data[0] | message.Data[1] << 8;
                ConfigureRequested?.Invoke(numericId, Encoding.ASCII.GetString(message.Data, 2, message.Data.Length - 2).TrimEnd('\0'));
                break;
            case UdpPacketMessageType.GoodBye:
                Send(new UdpBoxMessage { MessageType = UdpPacketMessageType.ResultOk, MessageId = message.MessageId }, sender);
                UnconfigureRequested?.Invoke();
                break;
        }
    }

    private void Send(UdpBoxMessage message, IPEndPoint endPoint)
    {
        try
        {
            _udp.Send(message.ToBytes(), endPoint);
        }
        catch (SocketException)
        {
        }
    }

    public void Dispose() => _udp.Dispose();
}
