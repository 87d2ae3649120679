using System.ComponentModel;
using System.Net.Http;
using Microsoft.Extensions.Configuration;
using Calvavio.ErcCoreWebClient;
using Calvavio.ErcDesigner.Services.AISupport;
using Calvavio.ExternalUdpInterface;

namespace Calvavio.ErcDesigner.CoreConnection;

/// <summary>
/// Small UI-context facade exposing the connected Core identity and ErcCoreApi.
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

    public ErcCoreApi? ErcCoreApi => ConnectionService.Instance.ErcCoreApi;

    public HubConnector? HubConnector => ConnectionService.Instance.HubConnector;

    public DiscoveredServer? SelectedServer => ConnectionService.Instance.ConnectionModel.SelectedServer;

    public bool Connected => ConnectionService.Instance.ConnectionModel.Connected;

    public string CloudPortalUrl =>
        RoomDirector.Instance.Configuration["CloudPortalUrl"]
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
        return ConnectionService.Instance.TryGetConnectedCoreBaseUrl(out baseUrl);
    }
}
