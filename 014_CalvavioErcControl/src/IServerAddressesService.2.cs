/*
 * Provides the server's IP address, port and API URL after an async start.
 */
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Calvavio.ErcControl;

public interface IServerAddressesService
{
    public string IpAddress { get; }
    public int Port { get; }
    public string ApiUrl { get; }

    public Task StartAsync();
}
