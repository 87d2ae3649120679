using System.Net;
using System.Net.Sockets;

// The logics, the data points and the command dispatcher are process-wide singletons that the
// ErcControl, ErcLogics and CoreServer collections each start: they run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Calvavio.Tests;

internal static class TestPorts
{
    /// <summary>Binds port 0 on loopback, releases it and returns the port the system chose.</summary>
    public static int GetFree()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
