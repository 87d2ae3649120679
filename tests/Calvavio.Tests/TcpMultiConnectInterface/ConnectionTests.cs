/*
 * Exercises the framed TCP connection classes end to end over loopback. A ConnectionServer and a
 * ConnectionClient first exchange one message each way; then the server is replaced on the same
 * port and the client must connect again. Another test blocks the server's connection handler to
 * check that Stop still returns. A third test sends a raw negative length and expects the server
 * to close the connection. BlockingCollections pass started communicators and received messages to
 * the test thread, and each wait is bounded by Timeout.
 */
using System.Collections.Concurrent;
using System.Text;
using Calvavio.TcpMultiConnectInterface;

namespace Calvavio.Tests.TcpMultiConnectInterface;

public class ConnectionTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Takes the subscription as a delegate because an event cannot be passed as a value. Only
    /// started communicators are queued.
    /// </summary>
    private static BlockingCollection<Communicator> WatchStarted(Action<EventHandler<CommunicatorEventArgs>> subscribe)
    {
        var started = new BlockingCollection<Communicator>();
        subscribe((_, e) => { if (e.CommunicatorState == CommunicatorEventArgs.State.Started) started.Add(e.Communicator); });
        return started;
    }

    private static BlockingCollection<string> WatchMessages(Communicator communicator)
    {
        var messages = new BlockingCollection<string>();
        // Each message arrives as a stream and is read whole as text.
        communicator.MessageReceived += (_, e) => messages.Add(new StreamReader(e.MessageReceived).ReadToEnd());
        return messages;
    }

    private static MemoryStream Frame(string text) => new MemoryStream(Encoding.UTF8.GetBytes(text));

    [Fact]
    public void ServerAndClientExchangeFramesAndClientReconnectsAfterServerRestart()
    {
        int port = TestPorts.GetFree();
        var server = new ConnectionServer(port, CommunicationDirectionType.Both, EnLengthEncoding.BigEndian);
        var serverStarted = WatchStarted(h => server.CommunicatorStateChanged += h);
        var client = new ConnectionClient("127.0.0.1", port, CommunicationDirectionType.Both, EnLengthEncoding.BigEndian);
        var clientStarted = WatchStarted(h => client.CommunicatorStateChanged += h);
        ConnectionServer server2 = null;
        try
        {
            server.Start();
            client.Start();
            Assert.True(serverStarted.TryTake(out var serverSide, Timeout));
            Assert.True(clientStarted.TryTake(out var clientSide, Timeout));
            var atServer = WatchMessages(serverSide);
            var atClient = WatchMessages(clientSide);

            clientSide.SendMessage(Frame("ping"));
            Assert.True(atServer.TryTake(out var ping, Timeout));
            Assert.Equal("ping", ping);
            serverSide.SendMessage(Frame("pong"));
            Assert.True(atClient.TryTake(out var pong, Timeout));
            Assert.Equal("pong", pong);

            server.Stop();
            server2 = new ConnectionServer(port, CommunicationDirectionType.Both, EnLengthEncoding.BigEndian);
            var server2Started = WatchStarted(h => server2.CommunicatorStateChanged += h);
            server2.Start();
            Assert.True(server2Started.TryTake(out _, Timeout));
            // The client raises Started again on its existing queue once it has connected to the
            // new server.
            Assert.True(clientStarted.TryTake(out var clientSide2, Timeout));
            Assert.True(clientSide2.Connected);
        }
        finally
        {
            client.Stop();
            server.Stop();
            server2?.Stop();
        }
    }

    [Fact]
    public void StopEndsTheServerAlsoWhileItIsTakingAConnection()
    {
        int port = TestPorts.GetFree();
        var server = new ConnectionServer(port, CommunicationDirectionType.Both, EnLengthEncoding.BigEndian);
        using var taking = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        server.CommunicatorStateChanged += (_, e) =>
        {
            // Signals that a connection is being taken, then holds the server's thread until
            // release is set or the timeout passes.
            if (e.CommunicatorState == CommunicatorEventArgs.State.Started) { taking.Set(); release.Wait(Timeout); }
        };
        server.Start();
        // The server listens once its thread runs.
        System.Net.Sockets.TcpClient client = null;
        // Connecting is retried until the listener accepts, within Timeout.
        Assert.True(SpinWait.SpinUntil(() =>
        {
            try { client = new System.Net.Sockets.TcpClient("127.0.0.1", port); return true; }
            catch (System.Net.Sockets.SocketException) { return false; }
        }, Timeout));
        // Disposes the raw client at the end of the test.
        using var _ = client;
        Assert.True(taking.Wait(Timeout));

        // The listener is closed while its thread is still handing on the new connection.
        var stop = Task.Run(server.Stop);
        // Gives Stop time to begin while the handler is still blocked, before the handler is
        // released.
        Thread.Sleep(200);
        release.Set();
        Assert.True(stop.Wait(Timeout), "Stop did not return");
    }

    [Fact]
    public void ServerClosesAConnectionThatSendsANegativeLength()
    {
        int port = TestPorts.GetFree();
        var server = new ConnectionServer(port, CommunicationDirectionType.Both, EnLengthEncoding.LittleEndian);
        var serverStarted = WatchStarted(h => server.CommunicatorStateChanged += h);
        try
        {
            server.Start();
            using var client = new System.Net.Sockets.TcpClient("127.0.0.1", port);
            Assert.True(serverStarted.TryTake(out _, Timeout));
            var stream = client.GetStream();
            stream.ReadTimeout = (int)Timeout.TotalMilliseconds;
            // Sends four bytes of -1 as the length prefix. BitConverter uses the machine's byte
            // order, which matches the little-endian server on little-endian hosts.
            stream.Write(BitConverter.GetBytes(-1));
            // A read returning 0 means the server closed the connection. The read timeout turns a
            // hang into a failure.
            Assert.Equal(0, stream.Read(new byte[1]));
        }
        finally
        {
            server.Stop();
        }
    }
}
