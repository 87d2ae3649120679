using Microsoft.AspNetCore.SignalR.Client;
using SignalRState = Microsoft.AspNetCore.SignalR.Client.HubConnectionState;

namespace Calvavio.ErcCoreWebClient;

/// <summary>
/// Connection state of a <see cref="HubConnector"/>.
/// </summary>
public enum HubConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Reconnecting
}

public class HubConnectionStateChangedEventArgs : EventArgs
{
    public HubConnectionStateChangedEventArgs(HubConnector connector, HubConnectionState connectionState)
    {
        Connector = connector;
        ConnectionState = connectionState;
    }

    public HubConnector Connector { get; }

    public HubConnectionState ConnectionState { get; }
}

/// <summary>
/// Names of the core's event hub methods: client to server (JoinGroup, Request*, EnqueueAction,
/// InvokeCommand, RegisterExternalService, HandleExternalServiceReponse) and server to client (Notify*,
/// LogicLogMessage, ExternalServiceRequest).
/// </summary>
public static class ErcCoreHubFunctionNames
{
    public const string JoinGroup = nameof(JoinGroup);
    public const string RequestErcStatus = nameof(RequestErcStatus);
    public const string RequestGameInfo = nameof(RequestGameInfo);
    public const string RequestDataPoints = nameof(RequestDataPoints);
    public const string RequestTaskStatus = nameof(RequestTaskStatus);
    public const string EnqueueAction = nameof(EnqueueAction);
    public const string InvokeCommand = nameof(InvokeCommand);
    public const string RegisterExternalService = nameof(RegisterExternalService);
    public const string HandleExternalServiceReponse = nameof(HandleExternalServiceReponse);

    public const string NotifyDataPoint = nameof(NotifyDataPoint);
    public const string NotifyErcStatus = nameof(NotifyErcStatus);
    public const string NotifyConfigFinished = nameof(NotifyConfigFinished);
    public const string NotifyGameInfo = nameof(NotifyGameInfo);
    public const string NotifyBoxDiscoveryChange = nameof(NotifyBoxDiscoveryChange);
    public const string NotifyTaskState = nameof(NotifyTaskState);
    public const string LogicLogMessage = nameof(LogicLogMessage);
    public const string ExternalServiceRequest = nameof(ExternalServiceRequest);
    public const string NotifyAudioMuteOverride = nameof(NotifyAudioMuteOverride);
    public const string NotifyAudioMuteExceptions = nameof(NotifyAudioMuteExceptions);
}

/// <summary>
/// Base of the SignalR clients of the core's event hub ("{baseUrl}EventHub"). Subclasses register
/// their handlers on <see cref="_hubConnection"/> in their constructor. A client role is sent as the
/// query parameter "role". With autoReconnect a lost connection is retried until it is back or stopped.
/// </summary>
public abstract class HubConnector
{
    protected HubConnection _hubConnection;

    private readonly string _url;

    protected HubConnector(string url, bool autoReconnect, string? clientRole = null)
    {
        _url = url;
        var hubUrl = clientRole == null
            ? url
            : url + (url.Contains('?') ? "&" : "?") + "role=" + Uri.EscapeDataString(clientRole);
        var builder = new HubConnectionBuilder().WithUrl(hubUrl);
        if (autoReconnect)
            builder.WithAutomaticReconnect(new RetryUntilStopped());
        _hubConnection = builder.Build();

        _hubConnection.Reconnecting += _ => RaiseConnectionStateChangedAsync(HubConnectionState.Reconnecting);
        _hubConnection.Reconnected += _ => RaiseConnectionStateChangedAsync(HubConnectionState.Connected);
        _hubConnection.Closed += _ => RaiseConnectionStateChangedAsync(HubConnectionState.Disconnected);
    }

    public event Func<HubConnectionStateChangedEventArgs, Task>? OnConnectionStateChanged;

    public HubConnectionState ConnectionState => _hubConnection.State switch
    {
        SignalRState.Connected => HubConnectionState.Connected,
        SignalRState.Connecting => HubConnectionState.Connecting,
        SignalRState.Reconnecting => HubConnectionState.Reconnecting,
        _ => HubConnectionState.Disconnected
    };

    public bool IsConnected => ConnectionState == HubConnectionState.Connected;

    public async Task StartAsync()
    {
        await _hubConnection.StartAsync().ConfigureAwait(false);
        await RaiseConnectionStateChangedAsync(HubConnectionState.Connected).ConfigureAwait(false);
    }

    /// <summary>
    /// Starts the connection, trying again every two seconds until the core answers or the token
    /// is cancelled.
    /// </summary>
    public async Task StartWhenReachableAsync(CancellationToken token)
    {
        while (true)
        {
            try
            {
                await StartAsync().ConfigureAwait(false);
                return;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Serilog.Log.Information("Core {Core} not reached: {Reason}", _url, ex.Message);
                await Task.Delay(TimeSpan.FromSeconds(2), token).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Stops the connection; the Closed handler then reports Disconnected.
    /// </summary>
    public Task StopAsync() => _hubConnection.StopAsync();

    /// <summary>
    /// The core's base address (the hub URL without "EventHub"), only while connected.
    /// </summary>
    public bool TryGetServerBaseUri(out Uri serverBaseUri)
    {
        serverBaseUri = null!;
        if (!IsConnected || !Uri.TryCreate(_url, UriKind.Absolute, out var hubUri))
            return false;
        serverBaseUri = new Uri(hubUri, "./");
        return true;
    }

    private async Task RaiseConnectionStateChangedAsync(HubConnectionState state)
    {
        var handlers = OnConnectionStateChanged;
        if (handlers == null)
            return;
        var args = new HubConnectionStateChangedEventArgs(this, state);
        foreach (var handler in handlers.GetInvocationList().Cast<Func<HubConnectionStateChangedEventArgs, Task>>())
            await handler(args).ConfigureAwait(false);
    }

    private sealed class RetryUntilStopped : IRetryPolicy
    {
        public TimeSpan? NextRetryDelay(RetryContext retryContext) => retryContext.PreviousRetryCount switch
        {
            0 => TimeSpan.Zero,
            1 => TimeSpan.FromSeconds(2),
            2 => TimeSpan.FromSeconds(5),
            _ => TimeSpan.FromSeconds(10)
        };
    }
}
