/*
 * The Game Host's connection to one core server: its REST client (ErcCoreApi) and its hub
 * connector. Core servers are found by the UDP discovery (ErcConnectorService); the preferences
 * pick one of them by computer name.
 */
using System.Net;
using System.Net.Http;
using Microsoft.Extensions.Configuration;
using Calvavio.ErcBasicsUi.Models;
using Calvavio.ErcCoreWebClient;
using Calvavio.ExternalUdpInterface;
using Calvavio.Logging;
using Serilog;

namespace Calvavio.ErcGameHost.CoreConnection;

internal class ConnectionService
{
    private static ConnectionService? _instance;

    internal static ConnectionService Instance => _instance ??= new ConnectionService();

    private readonly ErcConnectorService _ercConnector;

    private ConnectionService()
    {
        // The discovery asks at the configured address ("Core:DiscoveryAddress" and
        // "Core:DiscoveryPort"), else where ErcConnectorService asks by default.
        var settings = RoomManager.Settings;
        IPEndPoint? discovery = IPAddress.TryParse(settings["Core:DiscoveryAddress"], out var address)
            ? new IPEndPoint(address, settings.GetValue("Core:DiscoveryPort", 50101))
            : null;
        _ercConnector = new ErcConnectorService(new ErcLogger(), discovery);
        // The licence dialog (the Designer's) opens the Cloud portal of these settings ("CloudPortalUrl").
        ErcDesigner.CoreConnection.LicenseClientContext.Instance.ClientSettings = settings;
    }

    public ErcConnectorModel ErcConnectorModel => _ercConnector.Model;

    public LicenseModel LicenseModel { get; } = new();

    public EventHubConnector? ConnectionHubConnector { get; private set; }

    public ErcCoreApi? ErcCoreApi { get; private set; }

    internal void StartDiscovery() => _ercConnector.StartListening();

    /// <summary>
    /// Connects to the core at baseUrl ("http://host:port/"): the REST client first, then the hub,
    /// where the Game Host joins the game controllers' group and asks for the current state (again
    /// after each reconnect).
    /// Returns false when the core cannot be reached.
    /// </summary>
    internal async Task<bool> ConnectAsync(string baseUrl)
    {
        await DisconnectAsync();
        try
        {
            var api = new ErcCoreApi(baseUrl, new HttpClient());
            await api.GetStatusAsync();
            var connector = new EventHubConnector(api.BaseUrl + "EventHub");
            // On every connect, also when the hub reconnects by itself (the core has forgotten the
            // group then), the group is joined and the state asked for again.
            connector.OnConnectionStateChanged += async e =>
            {
                if (e.ConnectionState != HubConnectionState.Connected)
                    return;
                await connector.JoinGroup("GameControllers");
                await connector.RequestErcStatus();
                await connector.RequestGameInfo();
                await connector.RequestTaskStatus();
                await connector.RequestDataPoints();
            };
            await connector.StartAsync();
            ErcCoreApi = api;
            ConnectionHubConnector = connector;
            // The licence dialog and its Cloud parts (the Designer's) act on this core.
            ErcDesigner.CoreConnection.LicenseClientContext.Instance.UseConnection(api, connector);
            await UpdateLicenseInfoAsync();
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Exception connecting to the core at {BaseUrl}.", baseUrl);
            return false;
        }
    }

    /// <summary>
    /// Reads the connected core's licence into LicenseModel (the licence dialog shows it).
    /// </summary>
    internal async Task UpdateLicenseInfoAsync()
    {
        if (ErcCoreApi is not { } api)
            return;
        try
        {
            LicenseModel.UpdateFromDto(await api.GetLicenseInfoAsync());
        }
        catch (Exception ex)
        {
            Log.Warning("License info not available: {Message}", ex.Message);
        }
    }

    internal async Task DisconnectAsync()
    {
        var connector = ConnectionHubConnector;
        ConnectionHubConnector = null;
        ErcCoreApi = null;
        ErcDesigner.CoreConnection.LicenseClientContext.Instance.UseConnection(null, null);
        if (connector != null)
            await connector.StopAsync();
    }
}
