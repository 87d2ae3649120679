using System.ComponentModel;
using System.Net.Http;
using Microsoft.Extensions.Configuration;
using Calvavio.ErcCoreWebClient;
using Calvavio.ErcDesigner.Services.AISupport;
using Calvavio.ExternalUdpInterface;

namespace Calvavio.ErcDesigner.CoreConnection;

/// <summary>
/// Small UI-context facade exposing the connected Core identity and ErcCoreApi: the Designer's
/// connection, or the one a client with its own (the Game Host) hands in with UseConnection.
/// </summary>
public sealed class LicenseClientContext : INotifyPropertyChanged
{
    public static LicenseClientContext Instance { get; } = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    public LicenseClientContext ConnectionModel => this;

    private LicenseClientContext()
    {
        ConnectionService.Instance.ConnectionModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(LicenseClientContext.Connected) or nameof(LicenseClientContext.SelectedServer))
                NotifyConnectionChanged();
        };
    }

    private void NotifyConnectionChanged()
    {
        void Notify()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedServer)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Connected)));
        }

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
            dispatcher.Invoke(Notify);
        else
            Notify();
    }

    private bool _client;
    private ErcCoreApi? _clientApi;
    private HubConnector? _clientHub;
    private DiscoveredServer? _clientServer;

    /// <summary>
    /// A client with its own core connection (the Game Host) hands in its REST client and hub as it
    /// connects, both null as it disconnects; from then on they are exposed instead of the
    /// Designer's. Called on the client's UI thread.
    /// </summary>
    public void UseConnection(ErcCoreApi? api, HubConnector? hubConnector)
    {
        (_client, _clientApi, _clientHub) = (true, api, hubConnector);
        _clientServer = api == null ? null : new DiscoveredServer { ComputerName = new Uri(api.BaseUrl).Host };
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedServer)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Connected)));
    }

    public ErcCoreApi? ErcCoreApi => _client ? _clientApi : ConnectionService.Instance.ErcCoreApi;

    public HubConnector? HubConnector => _client ? _clientHub : ConnectionService.Instance.HubConnector;

    public DiscoveredServer? SelectedServer => _client ? _clientServer : ConnectionService.Instance.ConnectionModel.SelectedServer;

    public bool Connected => _client ? _clientApi != null : ConnectionService.Instance.ConnectionModel.Connected;

    /// <summary>The settings of a client with its own (the Game Host's appsettings.json), handed in at its start.</summary>
    public IConfiguration? ClientSettings { get; set; }

    public string CloudPortalUrl =>
        (ClientSettings ?? RoomDirector.Instance.Configuration)["CloudPortalUrl"]
        ?? throw new System.InvalidOperationException("CloudPortalUrl is required.");

    public void ClearCachedAiToken() => CoreCloudAiAccessTokenProvider.ClearCachedToken();

    public string? BaseUrl
    {
        get
        {
            return TryGetConnectedCoreBaseUrl(out var baseUrl) ? baseUrl : null;
        }
    }

    public bool TryGetConnectedCoreBaseUrl(out string? baseUrl)
    {
        if (_client)
        {
            baseUrl = _clientApi?.BaseUrl;
            return baseUrl != null;
        }
        return ConnectionService.Instance.TryGetConnectedCoreBaseUrl(out baseUrl);
    }
}
