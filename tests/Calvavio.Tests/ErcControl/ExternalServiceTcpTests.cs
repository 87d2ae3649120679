using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcPrimitives.Types;
using Calvavio.ExternalTcpInterface;
using Calvavio.ExternalTcpInterface.Dtos;
using Calvavio.ExternalTcpInterface.Types;
using CommandType = Calvavio.ErcBasics.Types.CommandType;

namespace Calvavio.Tests.ErcControl;

[Collection("ErcControl")]
public class ExternalServiceTcpTests
{
    [Fact]
    public void ServiceIsConfiguredCommandedAndReportsAState()
    {
        var port = TestPorts.GetFree();
        var requests = new ConcurrentQueue<DtoRequest>();
        // The listener is created outside the try so the finally block can stop it. The host,
        // declared inside the try, is disposed when that block ends, before the listener stops.
        var listener = StartService(port, requests);
        try
        {
            using var host = new ErcControlHost();
            host.Load(new ResourceConfiguration
            {
                Devices = [new CfgDevice
                {
                    Id = "Service", Type = DeviceType.CustomService, IpAddress = "127.0.0.1", Port = port,
                    Channels = [new CfgDeviceChannel { Id = 1, ExternalObjectName = "Video", ResourceType = ResourceType.SmartObject, ExternalObjectType = SmartObjectType.VideoPlayer }]
                }],
                ExternalObjects = [new CfgExternalObject { Id = "Player", DeviceId = "Service", ChannelId = 1, ObjectType = SmartObjectType.VideoPlayer }],
            });
            // Both a Configure request and a HeartBeatChallenge must have arrived. Their order in
            // the queue is not checked.
            ErcControlHost.WaitUntil(() => requests.Any(r => r.RequestType == RequestType.Configure) && requests.Any(r => r.RequestType == RequestType.HeartBeatChallenge), "configure and heartbeat");
            ErcControlHost.WaitUntil(() => host.Module().ConnectionState == DeviceConnectionState.Connected, "the service connection");

            ErcControlHost.Command("Player", CommandType.SetValue, new() { ["Value"] = 1 });
            // The command reaches the service under the channel's ExternalObjectName "Video", not
            // the object Id "Player". The attribute value 1 arrives as the string "1".
            ErcControlHost.WaitUntil(() => requests.Any(r => r.RequestType == RequestType.ExecuteCommand && r.Command.ControlName == "Video" && r.Command.CommandType == "SetValue" && r.Command.Attributes["Value"] == "1"), "the command");

            // The state is sent as the string "0.5" and is read back as the number 0.5.
            listener.SendMessage(new DtoResponse { ResponseType = ResponseType.StateChange, ObjectInfo = new DtoObjectInfo { ControlName = "Video", ObjectState = "0.5" } });
            ErcControlHost.WaitUntil(() => Equals(ErcControlHost.Value("Player"), 0.5), "the reported state");
        }
        finally
        {
            listener.Stop();
        }
    }

    [Fact]
    public void ServiceCountsAsConnectingUntilItsConnectionStands()
    {
        // The listener's one-place accept queue is taken, so the core's connect waits unanswered.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the OS pick a free port, which the next line reads back.
        listener.Start(0);
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        using var queued = new TcpClient();
        // This client is connected before the host starts, so it holds the listener's one queue
        // place.
        queued.Connect(IPAddress.Loopback, port);
        try
        {
            using var host = new ErcControlHost();
            host.Load(new ResourceConfiguration { Devices = [new CfgDevice { Id = "Service", Type = DeviceType.CustomService, IpAddress = "127.0.0.1", Port = port }] });

            ErcControlHost.WaitUntil(() => host.Module().ConnectionState == DeviceConnectionState.Connecting, "the connect attempt");
            // The half-second sleep checks that the state stays Connecting while the connect
            // hangs, rather than moving on.
            Thread.Sleep(500);
            Assert.Equal(DeviceConnectionState.Connecting, host.Module().ConnectionState);
        }
        finally
        {
            listener.Stop();
        }
    }

    /// <summary>A TCP service on the port: it records the core's requests and answers its heartbeat.</summary>
    internal static ConnectionListener StartService(int port, ConcurrentQueue<DtoRequest> requests)
    {
        var listener = new ConnectionListener(port);
        listener.RequestReceived += (_, e) =>
        {
            // The reply is sent before the request is queued. So when a test sees the challenge in
            // the queue, its reply has already been sent.
            if (e.Request.RequestType == RequestType.HeartBeatChallenge)
                listener.SendMessage(new DtoResponse { ResponseType = ResponseType.HeartBeatReply });
            requests.Enqueue(e.Request);
        };
        listener.Start();
        return listener;
    }
}
