using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using Calvavio.DeviceStandIns;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcCoreWebClient;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;

namespace Calvavio.Tests.CoreServer;

/// <summary>The core's singletons (dispatchers, data points, logics) are process-wide: one server at a time.</summary>
[CollectionDefinition("CoreServer", DisableParallelization = true)]
public class CoreServerCollection;

/// <summary>
/// The real core server (Program.CreateApp) on a free loopback port with its own storage folder,
/// reached as the Designer does: ErcCoreApi for REST and a HubConnector subclass for the hub. The
/// licence service is not started here; a test that needs it starts it as Program.Main does.
/// </summary>
internal sealed class CoreServerHost : IAsyncDisposable
{
    /// <summary>
    /// This folder is deleted in DisposeAsync, once the app has stopped.
    /// </summary>
    private readonly string _storage;

    private CoreServerHost(WebApplication app, string storage)
    {
        App = app;
        _storage = storage;
        // The urls setting uses port 0 so the server picks a free port. The first bound address,
        // readable only after StartAsync, becomes the base URL.
        BaseUrl = app.Urls.First() + "/";
        // The 30-second timeout bounds each REST call, so a route that hangs fails the test
        // instead of blocking it.
        Api = new ErcCoreApi(BaseUrl, new HttpClient { Timeout = TimeSpan.FromSeconds(30) });
    }

    public WebApplication App { get; }

    public string BaseUrl { get; }

    public ErcCoreApi Api { get; }

    public static async Task<CoreServerHost> StartAsync(Dictionary<string, string?>? settings = null)
    {
        // Each server gets a fresh folder, so files uploaded by one test are never listed by
        // another.
        var storage = Directory.CreateTempSubdirectory("erc-core-").FullName;
        // Binds every listener to loopback, lets the HTTP and discovery ports be chosen freely,
        // shortens the box discovery interval to 100 ms, and points the licence and Hue discovery
        // URLs at loopback. Any key can be overridden through settings.
        var all = new Dictionary<string, string?>
        {
            ["urls"] = "http://127.0.0.1:0",
            ["StorageBasePath"] = storage,
            ["Discovery:Port"] = "0",
            ["BoxSettings:BindAddress"] = "127.0.0.1",
            ["BoxSettings:DiscoveryAddress"] = "127.0.0.1",
            ["BoxSettings:DiscoverInterval"] = "00:00:00.100",
            ["LicenseManager:ServerUrl"] = "http://127.0.0.1:9/",
            ["HueBridgeDiscoveryUrl"] = "http://127.0.0.1:9/",
        };
        // Caller values replace the defaults key by key. A null value later becomes an empty
        // string argument.
        foreach (var (key, value) in settings ?? [])
            all[key] = value;
        // Each setting is turned into a --key value pair of command-line arguments for CreateApp.
        var app = Calvavio.ErcCoreServer.Program.CreateApp(all.SelectMany(s => new[] { "--" + s.Key, s.Value ?? "" }).ToArray());
        await app.StartAsync();
        return new CoreServerHost(app, storage);
    }

    public async Task<TestHubConnector> ConnectAsync()
    {
        // EventHub is the hub's path relative to the base URL.
        var connector = new TestHubConnector(BaseUrl + "EventHub");
        await connector.StartAsync();
        // The group joins happen after the connection starts. Only what the core sends to
        // GameControllers and DebugGroup after this point reaches the connector's queues.
        await connector.Invoke(ErcCoreHubFunctionNames.JoinGroup, "GameControllers");
        await connector.Invoke(ErcCoreHubFunctionNames.JoinGroup, "DebugGroup");
        return connector;
    }

    /// <summary>
    /// Serializes into a MemoryStream and decodes the bytes as UTF-8 to get the XML text that the
    /// configuration routes take.
    /// </summary>
    public static string Xml(ResourceConfiguration configuration)
    {
        using var stream = new MemoryStream();
        configuration.Serialize(stream);
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    public static string Xml(LogicConfiguration configuration)
    {
        using var stream = new MemoryStream();
        configuration.Serialize(stream);
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Checks the condition first and then every 20 ms. The timeout is only tested after a false
    /// result, so after 10 s by default the Assert fails with a message naming what was awaited.
    /// </summary>
    public static async Task WaitUntilAsync(Func<Task<bool>> condition, string what, int timeoutMs = 10000)
    {
        var watch = Stopwatch.StartNew();
        while (!await condition())
        {
            Assert.True(watch.ElapsedMilliseconds < timeoutMs, $"Timed out waiting for {what}");
            await Task.Delay(20);
        }
    }

    public async ValueTask DisposeAsync()
    {
        await App.StopAsync();
        await App.DisposeAsync();
        try
        {
            // Deletion runs after the app is disposed. An IOException here is swallowed so
            // disposal never fails a test.
            Directory.Delete(_storage, true);
        }
        catch (IOException)
        {
        }
    }
}

/// <summary>A small HTTP server on a free loopback port (outside hosts the core calls).</summary>
internal sealed class LoopbackHttp(WebApplication app) : IAsyncDisposable
{
    /// <summary>
    /// Computed from the app passed in, which StartAsync has already started, so the bound URL is
    /// known.
    /// </summary>
    public string Url { get; } = app.Urls.First() + "/";

    public static async Task<LoopbackHttp> StartAsync(Action<WebApplication> map)
    {
        // A slim builder with no log providers and a free loopback port.
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var app = builder.Build();
        // Routes are mapped by the caller before the app starts.
        map(app);
        await app.StartAsync();
        return new LoopbackHttp(app);
    }

    /// <summary>The internet Hue discovery answering with the bridge stand-in, so no mDNS browse runs.</summary>
    public static Task<LoopbackHttp> HueDiscoveryAsync(HueBridgeStandIn bridge) => StartAsync(app =>
        app.MapGet("/", () => Results.Json(new[] { new Dictionary<string, object> { ["id"] = "b1", ["internalipaddress"] = bridge.Address } })));

    public async ValueTask DisposeAsync()
    {
        await app.StopAsync();
        await app.DisposeAsync();
    }
}

/// <summary>The hub client: records what the core sends and invokes hub methods by name.</summary>
internal sealed class TestHubConnector : HubConnector, IAsyncDisposable
{
    public TestHubConnector(string url) : base(url, false, "Operator")
    {
        // Every handler enqueues into a ConcurrentQueue, because SignalR calls the handlers on its
        // own threads while tests read the queues.
        _hubConnection.On<DtoGameInfo>(ErcCoreHubFunctionNames.NotifyGameInfo, GameInfos.Enqueue);
        _hubConnection.On<DtoErcCoreStatus>(ErcCoreHubFunctionNames.NotifyErcStatus, Statuses.Enqueue);
        _hubConnection.On<DtoDataPointStatus>(ErcCoreHubFunctionNames.NotifyDataPoint, DataPoints.Enqueue);
        _hubConnection.On<DtoLogicLogMessage>(ErcCoreHubFunctionNames.LogicLogMessage, LogMessages.Enqueue);
        _hubConnection.On<DtoTaskStatus>(ErcCoreHubFunctionNames.NotifyTaskState, TaskStates.Enqueue);
        _hubConnection.On<Calvavio.CommandInterface.Dtos.DtoRequest>(ErcCoreHubFunctionNames.ExternalServiceRequest, Requests.Enqueue);
    }

    public ConcurrentQueue<Calvavio.CommandInterface.Dtos.DtoRequest> Requests { get; } = new();

    public ConcurrentQueue<DtoGameInfo> GameInfos { get; } = new();

    public ConcurrentQueue<DtoErcCoreStatus> Statuses { get; } = new();

    public ConcurrentQueue<DtoDataPointStatus> DataPoints { get; } = new();

    public ConcurrentQueue<DtoLogicLogMessage> LogMessages { get; } = new();

    public ConcurrentQueue<DtoTaskStatus> TaskStates { get; } = new();

    /// <summary>
    /// Calls a hub method by name and completes when the server has finished it.
    /// </summary>
    public Task Invoke(string method, params object?[] arguments) => _hubConnection.InvokeCoreAsync(method, arguments);

    public async ValueTask DisposeAsync() => await _hubConnection.DisposeAsync();
}
