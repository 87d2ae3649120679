/*
 * Opens Modbus TCP connections with a bounded connect time. TestConnection wraps
 * CreateConnectedClient and disposes the client at once. It reports success, or the innermost
 * exception message, as a tuple instead of throwing. CreateConnectedClient validates its input,
 * resolves the host, and connects through a non-blocking socket polled for writability. It then
 * enables keep-alive and returns the open client, which the caller must dispose.
 */
using System.Net;
using System.Net.Sockets;

namespace Calvavio.ErcControl.Modbus;

public static class ModbusTcpConnectionTester
{
    public static (bool Success, string Message) TestConnection(
        string address,
        int port,
        TimeSpan? timeout = null)
    {
        try
        {
            // With no timeout given, the connect wait is 2 seconds. The client is disposed right
            // away because only reachability is being tested.
            using var client = CreateConnectedClient(address, port, timeout ?? TimeSpan.FromSeconds(2));
            return (true, $"Successfully connected to Modbus TCP gateway at {address}:{port}.");
        }
        catch (Exception exception)
        {
            // GetBaseException gives the innermost cause, e.g. the socket error behind a wrapped
            // failure.
            return (
                false,
                $"Could not connect to Modbus TCP gateway at {address}:{port}. {exception.GetBaseException().Message}");
        }
    }

    internal static TcpClient CreateConnectedClient(string address, int port, TimeSpan timeout)
    {
        if (string.IsNullOrWhiteSpace(address))
        {
            throw new ArgumentException("The IP address is required.", nameof(address));
        }

        if (port is < 1 or > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(port), "The port must be between 1 and 65535.");
        }

        // The first IPv4 or IPv6 address is taken in resolver order. If none is returned,
        // HostNotFound is thrown.
        var ipAddress = Dns.GetHostAddresses(address)
                            .FirstOrDefault(item =>
                                item.AddressFamily is AddressFamily.InterNetwork or AddressFamily.InterNetworkV6)
                        ?? throw new SocketException((int)SocketError.HostNotFound);
        TcpClient? client = null;
        try
        {
            // The 1000 ms send and receive timeouts apply to later I/O and are separate from the
            // connect timeout.
            client = new TcpClient(ipAddress.AddressFamily)
            {
                NoDelay = true,
                ReceiveTimeout = 1000,
                SendTimeout = 1000
            };
            ConnectWithTimeout(client, new IPEndPoint(ipAddress, port), timeout);
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            return client;
        }
        catch
        {
            // On any failure the half-built client is disposed so the socket does not leak, and
            // the original exception is rethrown unchanged.
            client?.Dispose();
            throw;
        }
    }

    private static void ConnectWithTimeout(TcpClient client, EndPoint endpoint, TimeSpan timeout)
    {
        var socket = client.Client;
        // In non-blocking mode Connect returns at once with WouldBlock or InProgress, so the wait
        // can be bounded by Poll instead of the OS connect timeout.
        socket.Blocking = false;
        try
        {
            socket.Connect(endpoint);
        }
        catch (SocketException exception) when (exception.SocketErrorCode is
            SocketError.WouldBlock or SocketError.InProgress or SocketError.AlreadyInProgress)
        {
            // Poll takes microseconds, so 2 s becomes 2,000,000. The checked cast throws
            // OverflowException for timeouts above about 35.8 minutes.
            if (!socket.Poll(
                    checked((int)(timeout.TotalMilliseconds * 1000)),
                    SelectMode.SelectWrite))
            {
                throw new TimeoutException("The connection attempt timed out.");
            }

            // Writability also signals a failed connect, so the pending socket error is read to
            // tell success from, e.g., ConnectionRefused.
            var error = (SocketError)(int)socket.GetSocketOption(
                SocketOptionLevel.Socket,
                SocketOptionName.Error);
            if (error != SocketError.Success)
            {
                throw new SocketException((int)error);
            }
        }
        finally
        {
            // Blocking is restored on every path, including an immediate successful connect, so
            // the returned client's reads and writes use their timeouts.
            socket.Blocking = true;
        }
    }
}
