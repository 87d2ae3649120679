/*
 * Integration tests that start a real core through CoreServerHost and drive it the way its clients
 * do: through the generated web API client, through hub connections that collect the core's
 * notifications, and through ErcBoxStandIn, which records the UDP messages the core sends to a
 * box. Most tests keep the core's start-up order: upload a resource configuration, start the
 * modules, upload a logic configuration, start the logics, then act. Results arrive
 * asynchronously, so the tests poll with CoreServerHost.WaitUntilAsync until the expected
 * notification, request or box message shows up. Each core and hub is disposed at the end of its
 * test through await using.
 */
using Calvavio.CommandInterface.Dtos;
using RequestType = Calvavio.CommandInterface.Types.RequestType;
using ResponseType = Calvavio.CommandInterface.Types.ResponseType;
using Calvavio.DeviceStandIns;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcCoreWebClient;
using Calvavio.ErcPrimitives.Types;
using Calvavio.ExternalUdpInterface;

namespace Calvavio.Tests.CoreServer;

/// <summary>
/// The shared "CoreServer" collection makes xUnit run these tests one after another with the other
/// core test classes, never in parallel with them.
/// </summary>
[Collection("CoreServer")]
public class ErcCoreTests
{
    /// <summary>
    /// One custom IO box with output channel 1, and the output Lamp bound to it. The hardware id
    /// IO01 is the same one the tests give ErcBoxStandIn, so a command on Lamp is routed to that
    /// box.
    /// </summary>
    private static ResourceConfiguration Resources() => new()
    {
        RoomName = "Test room",
        Devices = [new CfgDevice
        {
            Id = "Box1", Type = DeviceType.CustomIoBox, HardwareId = "IO01",
            Channels = [new CfgDeviceChannel { Id = 1, Address = 1, ResourceType = ResourceType.Output }]
        }],
        Outputs = [new CfgInputOutput { Id = "Lamp", DeviceId = "Box1", ChannelId = 1 }],
    };

    /// <summary>
    /// English is among the configured languages because the first test selects it with a
    /// SetLanguage action.
    /// </summary>
    private static LogicConfiguration Logics() => new() { Languages = ["Dutch", "English"] };

    /// <summary>
    /// The box has to be created first, because its listening port is written into the core's
    /// BoxSettings:Port before the core starts.
    /// </summary>
    private static Task<CoreServerHost> StartWithBoxAsync(ErcBoxStandIn box) =>
        CoreServerHost.StartAsync(new() { ["BoxSettings:Port"] = box.Port.ToString() });

    [Fact]
    public async Task AnUploadedProjectRunsItsGameAndTheHubReachesLogicsAndDevices()
    {
        using var box = new ErcBoxStandIn("IO01", (byte)DeviceType.CustomIoBox);
        await using var core = await StartWithBoxAsync(box);
        await using var hub = await core.ConnectAsync();

        // The resource configuration is uploaded and the modules started before the logic
        // configuration is uploaded and the logics started.
        await core.Api.SetResourceConfigAsync(CoreServerHost.Xml(Resources()));
        await core.Api.StartModulesAsync();
        await core.Api.SetLogicConfigAsync(CoreServerHost.Xml(Logics()));
        await core.Api.StartLogicsAsync();
        var status = await core.Api.GetStatusAsync();
        // The configuration came in through the API and not from a saved release, so
        // UsingReleasedConfig is false. The room name comes from Resources().
        Assert.Equal((ErcMode.Active, false, "Test room"), (status.ErcMode, status.UsingReleasedConfig, status.RoomName));

        // The core's clock ticks the game controller, which reports the room ready between runs.
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(hub.GameInfos.Any(g => g.GameState == GameState.Ready)), "the game ready on the core's clock");
        // The game is started only once a Ready state has been seen.
        await core.Api.StartGameAsync();
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(hub.GameInfos.Any(g => g.GameState == GameState.Running)), "NotifyGameInfo of the running game");

        // An action reaches the game controller, which answers with its game info.
        await hub.Invoke(ErcCoreHubFunctionNames.EnqueueAction, "GameController", nameof(ActionType.SetLanguage),
            new[] { DtoTypedAttribute.FromValue("Language", "English") });
        // The game info sent to the hub carries the language set by the action.
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(hub.GameInfos.Any(g => g.CurrentLanguage == "English")), "the language set by the action");

        // A command reaches the output on the box.
        await hub.Invoke(ErcCoreHubFunctionNames.InvokeCommand, "Lamp", nameof(CommandType.SetHigh), Array.Empty<DtoTypedAttribute>());
        // A Command message acknowledged by the box shows that the SetHigh on Lamp went through
        // the configured device and channel.
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(box.Acknowledged.Any(m => m.MessageType == UdpPacketMessageType.Command)), "the output command at the box");

        // While the logics run, a logic upload may change effect sequences only.
        var edit = await Assert.ThrowsAsync<ApiException<ProblemDetails>>(() => core.Api.SetLogicConfigAsync(CoreServerHost.Xml(new LogicConfiguration { Languages = ["Dutch"] })));
        // The upload changes only Languages while the logics are running. It is refused with
        // status 400, and the problem detail starts with the refusal text.
        Assert.Equal(400, edit.StatusCode);
        Assert.StartsWith("Only effect sequence commands can be changed", edit.Result.Detail);
    }

    /// <summary>
    /// The hub client registers as external service Player1 before any device exists. The WebPlayer
    /// device with the same id then binds to that connection when the modules start.
    /// </summary>
    [Fact]
    public async Task AnExternalServiceOnTheHubIsConfiguredAndItsAnswerReachesItsDevice()
    {
        await using var core = await CoreServerHost.StartAsync();
        await using var player = await core.ConnectAsync();
        await player.Invoke(ErcCoreHubFunctionNames.RegisterExternalService, "Player1");

        await core.Api.SetResourceConfigAsync(CoreServerHost.Xml(new ResourceConfiguration
        {
            Devices = [new CfgDevice { Id = "Player1", Type = DeviceType.WebPlayer }]
        }));
        await core.Api.StartModulesAsync();
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(player.Requests.Any(r => r.RequestType == RequestType.Configure)), "the configure request");

        // A heartbeat reply from the service is enough for the core to publish the device's
        // connection state as Connected.
        await player.Invoke(ErcCoreHubFunctionNames.HandleExternalServiceReponse, new DtoResponse { ResponseType = ResponseType.HeartBeatReply });
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(player.DataPoints.Any(d => d.ObjectId == "Player1" && d.Value == nameof(DeviceConnectionState.Connected))), "the device connected");
    }

    [Fact]
    public async Task AViewerShowsTheTextInTheLanguageOfTheRunningLogics()
    {
        await using var core = await CoreServerHost.StartAsync();
        await using var player = await core.ConnectAsync();
        await player.Invoke(ErcCoreHubFunctionNames.RegisterExternalService, "Player1");
        await core.Api.SetResourceConfigAsync(CoreServerHost.Xml(new ResourceConfiguration
        {
            Devices = [new CfgDevice { Id = "Player1", Type = DeviceType.WebPlayer,
                Channels = [new CfgDeviceChannel { Id = 1, Address = 1, ExternalObjectName = "Sign", ResourceType = ResourceType.SmartObject }] }],
            ExternalObjects = [new CfgExternalObject { Id = "Sign", DeviceId = "Player1", ChannelId = 1, ObjectType = SmartObjectType.TextViewer }]
        }));
        await core.Api.StartModulesAsync();
        // The text sent later carries a part for each of these two languages.
        await core.Api.SetLogicConfigAsync(CoreServerHost.Xml(new LogicConfiguration { Languages = ["English", "Deutsch"] }));
        await core.Api.StartLogicsAsync();
        await player.Invoke(ErcCoreHubFunctionNames.EnqueueAction, "GameController", nameof(ActionType.SetLanguage), new[] { DtoTypedAttribute.FromValue("Language", "Deutsch") });
        // The game controller's game info reaches the core's system variables.
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(player.DataPoints.Any(d => d.ObjectId == "System.Language" && d.Value == "Deutsch")), "the language in the system variables");

        // Requests are cleared first, so that the wait and First only see the request caused by
        // this ShowText. The function returns the Text attribute as the player received it.
        async Task<string> ShowTextAsync()
        {
            player.Requests.Clear();
            // The text holds one bracketed part per language, and the player is expected to
            // receive only one part.
            await player.Invoke(ErcCoreHubFunctionNames.InvokeCommand, "Sign", nameof(CommandType.ShowText), new[] { DtoTypedAttribute.FromValue("Text", "[English]Welcome;[Deutsch]Willkommen") });
            await CoreServerHost.WaitUntilAsync(() => Task.FromResult(player.Requests.Any(r => r.Command != null)), "the text at the player");
            return player.Requests.First(r => r.Command != null).Command.Attributes["Text"];
        }
        // Deutsch was set by the action, so only the Deutsch part, Willkommen, reaches the player.
        Assert.Equal("Willkommen", await ShowTextAsync());
        // Once the logics stop, no game gives a language.
        await core.Api.StopLogicsAsync();
        // After StopLogicsAsync the same command is expected to deliver the English part, Welcome.
        Assert.Equal("Welcome", await ShowTextAsync());
    }

    [Fact]
    public async Task AReleasedConfigurationStartsAgainFromDisk()
    {
        using var box = new ErcBoxStandIn("IO01", (byte)DeviceType.CustomIoBox);
        await using var core = await StartWithBoxAsync(box);

        // Before any configuration has been saved, loading the saved one fails with 404.
        var missing = await Assert.ThrowsAsync<ApiException<ProblemDetails>>(() => core.Api.LoadAndStartSavedConfigurationAsync());
        Assert.Equal(404, missing.StatusCode);

        await core.Api.ApplyDefaultConfigAsync(new DtoConfiguration
        {
            ResourceConfiguration = CoreServerHost.Xml(Resources()),
            LogicConfiguration = CoreServerHost.Xml(Logics())
        });
        // Applying the default configuration stores it but starts nothing, so the mode stays
        // DesignerOrNone.
        Assert.Equal(ErcMode.DesignerOrNone, (await core.Api.GetStatusAsync()).ErcMode);

        await core.Api.LoadAndStartSavedConfigurationAsync();
        var status = await core.Api.GetStatusAsync();
        // Loading the saved configuration starts it and marks it as released, with no load error.
        Assert.Equal((ErcMode.Active, true, "Test room", null), (status.ErcMode, status.UsingReleasedConfig, status.RoomName, status.ConfigurationLoadError));

        await core.Api.StopModulesAsync();
        Assert.Equal(ErcMode.DesignerOrNone, (await core.Api.GetStatusAsync()).ErcMode);
    }

    [Fact]
    public async Task TheCoreAnswersTheServerDiscovery()
    {
        // The OS gives a free loopback UDP port to a socket bound to port 0. The socket is
        // disposed right away, so the core can take that port for discovery.
        int discoveryPort;
        using (var probe = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0)))
            discoveryPort = ((System.Net.IPEndPoint)probe.Client.LocalEndPoint!).Port;
        await using var core = await CoreServerHost.StartAsync(new() { ["Discovery:Port"] = discoveryPort.ToString(), ["Discovery:ComputerName"] = "CoreUnderTest" });

        // The connector gets the same loopback endpoint, so it talks to this core's discovery port
        // only.
        using var discovery = new ErcConnectorService(new Calvavio.Logging.ErcLogger(), new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, discoveryPort));
        discovery.StartListening();

        // The answer has to carry the configured computer name and the port of the core's HTTP
        // base URL.
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(discovery.Model.DiscoveredServers.Any(s =>
            s.ComputerName == "CoreUnderTest" && s.PortNumber == new Uri(core.BaseUrl).Port)), "the discovery answer");
    }

    [Fact]
    public async Task AWrongConfigurationIsRefusedWithTheDeserializeError()
    {
        await using var core = await CoreServerHost.StartAsync();

        // The XML is cut off inside its first tag, so deserialization fails.
        var error = await Assert.ThrowsAsync<ApiException<ProblemDetails>>(() => core.Api.SetResourceConfigAsync("<ResourceConfiguration"));

        Assert.Equal(400, error.StatusCode);
        Assert.StartsWith("Exception in ResourceConfiguration.Deserialize", error.Result.Detail);
        // After a refused upload, the core is still in DesignerOrNone.
        Assert.Equal(ErcMode.DesignerOrNone, (await core.Api.GetStatusAsync()).ErcMode);
    }

    [Fact]
    public async Task TheLogicLogFilesAreListedAndRead()
    {
        await using var core = await CoreServerHost.StartAsync();
        await core.Api.SetResourceConfigAsync(CoreServerHost.Xml(new ResourceConfiguration { RoomName = "Log room" }));
        await core.Api.StartModulesAsync();
        await core.Api.SetLogicConfigAsync(CoreServerHost.Xml(Logics()));
        await core.Api.StartLogicsAsync();
        await core.Api.StartGameAsync();
        await core.Api.StopLogicsAsync();

        // One run was started and the logics stopped, so exactly one logic log file is expected,
        // and its first page has to hold the "Run started" message.
        var files = await core.Api.GetLogicLogFilesAsync(false, null);
        var file = Assert.Single(files);
        var page = await core.Api.GetLogicLogPageAsync(false, file.Id, 0, null);
        Assert.Contains(page.Messages, m => m.Message == "Run started");
    }
}
