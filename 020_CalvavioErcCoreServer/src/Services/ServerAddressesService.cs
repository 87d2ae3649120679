/*
 * Works out the IP address, port and base URL under which this server can be reached. The IP comes
 * from the "ServerIpAddress" setting or, if that is empty, from a scan of the machine's network
 * interfaces during construction. Port and ApiUrl are filled only after StartAsync has been called
 * and the host raises ApplicationStarted, because the listening addresses are known only then.
 * Until that point Port reads 0 and ApiUrl null.
 */
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Hosting;

using Serilog;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading.Tasks;
using System.Net.NetworkInformation;
using System.Linq;
using Calvavio.ErcControl;
using Microsoft.Extensions.Configuration;


namespace Calvavio.ErcCoreServer.Services
{
    public class ServerAddressesService : IServerAddressesService
    {
        private readonly IHostApplicationLifetime _appLifetime;
        private readonly IServiceProvider _serviceProvider;
        private string _ipAddress;
        private int _port;
        private string _apiUrl;

        public string IpAddress
        {
            get
            {
                return _ipAddress;
            }
        }

        public int Port
        {
            get
            { 
                return _port;
            }
        }

        public string ApiUrl
        {
            get 
            { 
                return _apiUrl; 
            }
        }

        public ServerAddressesService(IHostApplicationLifetime appLifetime, IServiceProvider serviceProvider, IConfiguration configuration)
        {
            _appLifetime = appLifetime;
            _serviceProvider = serviceProvider;
            // A missing or empty setting falls back to interface detection, and the address then
            // stays fixed for the object's lifetime.
            _ipAddress = configuration.GetValue<string>("ServerIpAddress");
            if (string.IsNullOrEmpty(_ipAddress))
            {
                _ipAddress = GetLocalIpAddress();
            }
        }

        public Task StartAsync()
        {
            // Registering defers the lookup until the server has bound its addresses. If the
            // application has already started, the token runs the callback at once.
            _appLifetime.ApplicationStarted.Register(() =>
            {
                var server = _serviceProvider.GetRequiredService<IServer>();
                var addressFeature = server.Features.Get<IServerAddressesFeature>();
                var addresses = addressFeature?.Addresses;

                if (addresses != null)
                {
                    // Only the first listening address is used. With no addresses, port and URL
                    // stay unset.
                    var addressString = addresses.FirstOrDefault();
                    if (addressString != null)
                    {
                        var uri = new Uri(addressString);
                        _port = uri.Port;

                        _apiUrl = addressString.Replace("http://0.0.0.0", "http://" + _ipAddress);
                        Log.Information("Server IPAddress: {IpAddress}, Port: {Port}, ApiUrl: {ApiUrl}", _ipAddress, _port, _apiUrl);
                    }
                }
            });

            return Task.CompletedTask;
        }

        /// <summary>
        /// Picks an IPv4 address in two passes over interfaces that are up, are not loopback,
        /// tunnel or unknown, and whose description does not mention virtual or pseudo. The first
        /// pass looks only at interfaces with an IPv4 gateway, and the second at any of them. Each
        /// pass returns the first IPv4 non-loopback unicast address it finds.
        /// </summary>
        public static string GetLocalIpAddress()
        {
            // Try to get the IP address from the network interface that has a default gateway
            var interfaces = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up &&
                            n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                            n.NetworkInterfaceType != NetworkInterfaceType.Tunnel &&
                            n.NetworkInterfaceType != NetworkInterfaceType.Unknown &&
                            !n.Description.ToLower().Contains("virtual") &&
                            !n.Description.ToLower().Contains("pseudo"))
                .ToList();
            foreach (var networkInterface in interfaces)
            {
                var ipProps = networkInterface.GetIPProperties();
                if (ipProps.GatewayAddresses.Any(g => g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork))
                {
                    foreach (var addressInfo in ipProps.UnicastAddresses)
                    {
                        if (addressInfo.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(addressInfo.Address))
                        {
                            return addressInfo.Address.ToString();
                        }
                    }
                }
            }
            // If no address found on interfaces with gateway, fallback to any active non-loopback interface
            foreach (var networkInterface in interfaces)
            {
                var ipProps = networkInterface.GetIPProperties();
                foreach (var addressInfo in ipProps.UnicastAddresses)
                {
                    if (addressInfo.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(addressInfo.Address))
                    {
                        return addressInfo.Address.ToString();
                    }
                }
            }
            // When neither pass finds a match, the loopback address is returned, so the result is
            // never null.
            return "127.0.0.1";
        }
    }
}
