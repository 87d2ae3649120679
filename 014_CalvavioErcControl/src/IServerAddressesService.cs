/*
 * Exposes the server's IP address, port and API URL, plus an asynchronous start.
 */
using System.Threading.Tasks;

namespace Calvavio.ErcControl
{
    public interface IServerAddressesService
    {
        string IpAddress { get; }
        int Port { get; }
        string ApiUrl { get; }

        Task StartAsync();
    }
}
