/*
 * Connects a ConnectionClient to the external interface's ConnectionListener over loopback. It
 * checks that a request written with the core's DTOs arrives as the listener's own DTO, and that
 * the listener's reply reaches the core. BlockingCollections carry results from the network
 * threads to the test thread, and each take is bounded by Timeout. Further tests check that Start
 * throws when the port is taken, and that both DTO libraries write the attribute key under the
 * same JSON name.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using Calvavio.ExternalTcpInterface;
using Calvavio.TcpMultiConnectInterface;
using Core = Calvavio.CommandInterface;
using Service = Calvavio.ExternalTcpInterface;

namespace Calvavio.Tests.ExternalTcpInterface;

public class ConnectionListenerTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    [Fact]
    public void RequestFromCoreReachesListenerAndResponseReachesCore()
    {
        int port = TestPorts.GetFree();
        var listener = new ConnectionListener(port);
        var connected = new BlockingCollection<bool>();
        // Only the Connected transition is recorded; other state changes are ignored.
        listener.ConnectionStateChanged += (_, e) => { if (e.ConnectionState == TcpConnectionState.Connected) connected.Add(true); };
        var requests = new BlockingCollection<Service.Dtos.DtoRequest>();
        listener.RequestReceived += (_, e) =>
        {
            requests.Add(e.Request);
            // Replies from inside the event handler, so a response is sent for each request as
            // soon as it is read.
            listener.SendMessage(new Service.Dtos.DtoResponse { ResponseType = Service.Types.ResponseType.StateChange });
        };

        // The client frames messages with little-endian lengths, and the listener must read them
        // the same way for the exchange to succeed.
        var client = new ConnectionClient("127.0.0.1", port, CommunicationDirectionType.Both, EnLengthEncoding.LittleEndian);
        var clientSide = new BlockingCollection<Communicator>();
        var responses = new BlockingCollection<Core.Dtos.DtoResponse>();
        client.CommunicatorStateChanged += (_, e) =>
        {
            // Only a started communicator gets a message handler. The handler is attached before
            // the communicator is handed to the test, which sends the request only after taking
            // it.
            if (e.CommunicatorState != CommunicatorEventArgs.State.Started) return;
            e.Communicator.MessageReceived += (_, m) => responses.Add(Core.Dtos.DtoResponse.FromJson(new StreamReader(m.MessageReceived).ReadToEnd()));
            clientSide.Add(e.Communicator);
        };
        try
        {
            listener.Start();
            client.Start();
            // Both sides must report the connection before anything is sent.
            Assert.True(clientSide.TryTake(out var communicator, Timeout));
            Assert.True(connected.TryTake(out _, Timeout));

            var request = new Core.Dtos.DtoRequest
            {
                RequestType = Core.Types.RequestType.ExecuteCommand,
                Command = new Core.Dtos.DtoCommand { ControlName = "Door", CommandType = "SetValue", Attributes = new() { ["Value"] = "1" } }
            };
            // The request goes over the wire as UTF-8 JSON in one message.
            communicator.SendMessage(new MemoryStream(Encoding.UTF8.GetBytes(request.ToJson())));

            Assert.True(requests.TryTake(out var received, Timeout));
            Assert.Equal(Service.Types.RequestType.ExecuteCommand, received.RequestType);
            // The attribute dictionary survives the crossing between the two DTO sets.
            Assert.Equal("1", received.Command.Attributes["Value"]);
            Assert.True(responses.TryTake(out var response, Timeout));
            Assert.Equal(Core.Types.ResponseType.StateChange, response.ResponseType);
        }
        finally
        {
            client.Stop();
            listener.Stop();
        }
    }

    [Fact]
    public void StartFailsWhenThePortIsInUse()
    {
        int port = TestPorts.GetFree();
        // A plain TcpListener on all addresses holds the port, so the listener's own Start cannot
        // bind it.
        var taken = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Any, port);
        taken.Start();
        try
        {
            Assert.Throws<System.Net.Sockets.SocketException>(() => new ConnectionListener(port).Start());
        }
        finally
        {
            taken.Stop();
        }
    }

    [Fact]
    public void DtoAttributeSerializes()
    {
        // Both DTO types must write the property as "Key"; the values are not checked.
        Assert.Contains("\"Key\":\"k\"", JsonSerializer.Serialize(new Core.Dtos.DtoAttribute { Key = "k", Value = "v" }));
        Assert.Contains("\"Key\":\"k\"", JsonSerializer.Serialize(new Service.Dtos.DtoAttribute { Key = "k", Value = "v" }));
    }
}
