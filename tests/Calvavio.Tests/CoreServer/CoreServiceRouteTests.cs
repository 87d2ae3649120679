using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Calvavio.DeviceStandIns;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcCoreWebClient;
using Calvavio.ErcPrimitives.Types;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR.Client;

namespace Calvavio.Tests.CoreServer;

/// <summary>The device, Hue, Modbus, DMX, file, log, audio and Prepper routes of the core, through ErcCoreApi.</summary>
[Collection("CoreServer")]
public class CoreServiceRouteTests
{
    [Fact]
    public async Task ADiscoveredBoxIsListedIdentifiedAndItsLossIsNotified()
    {
        // The box has no using declaration because the test disposes it itself, partway through,
        // to make the core lose it.
        var box = new ErcBoxStandIn("IO01", (byte)DeviceType.CustomIoBox);
        // A one-second discovery fail timeout lets the core drop the vanished box well within the
        // default ten-second wait.
        await using var core = await CoreServerHost.StartAsync(new()
        {
            ["BoxSettings:Port"] = box.Port.ToString(),
            ["BoxSettings:DiscoverFailTimeout"] = "00:00:01",
        });
        await using var hub = new BoxChangeConnector(core.BaseUrl + "EventHub");
        await hub.ConnectAsync();

        // Polls the REST list until the box appears. The 100 ms discovery interval from
        // CoreServerHost keeps this wait short.
        await CoreServerHost.WaitUntilAsync(async () => (await core.Api.GetDiscoveredDevicesAsync()).Any(b => b.BoxId == "IO01"), "the discovered box");
        var info = (await core.Api.GetDiscoveredDevicesAsync()).Single();
        // A tuple puts all three fields into one assertion. The box must not be indicating before
        // IdentifyDeviceAsync.
        Assert.Equal((nameof(DeviceType.CustomIoBox), "127.0.0.1", false), (info.DeviceType, info.Ip, info.IsIndicating));

        await core.Api.IdentifyDeviceAsync("IO01");
        await CoreServerHost.WaitUntilAsync(async () => box.IsIndicating && (await core.Api.GetDiscoveredDevicesAsync()).Single().IsIndicating, "the indicating box");
        await core.Api.StopIdentifyDeviceAsync();
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(!box.IsIndicating), "the identify stopped");

        box.Dispose();
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(hub.Changes > 0), "NotifyBoxDiscoveryChange");
        // This is checked after the notification, by which point the list must be empty.
        Assert.Empty(await core.Api.GetDiscoveredDevicesAsync());
    }

    [Fact]
    public async Task AHueBridgeWithItsButtonPressedIsFoundAndItsLightsListed()
    {
        await using var bridge = new HueBridgeStandIn { LinkButtonPressed = true };
        var lightId = Guid.NewGuid();
        bridge.Add("light", new { id = lightId.ToString(), metadata = new { name = "Lamp" } });
        await bridge.StartAsync();
        await using var discovery = await LoopbackHttp.HueDiscoveryAsync(bridge);
        await using var core = await CoreServerHost.StartAsync(new() { ["HueBridgeDiscoveryUrl"] = discovery.Url });

        var auth = await core.Api.FindBridgeWithButtonPressedAsync();
        Assert.Equal((true, "b1", bridge.ApplicationKey), (auth.Success, auth.BridgeId, auth.ApiKey));

        Assert.True((await core.Api.TestConnectionAsync("b1", auth.ApiKey)).Success);
        var data = await core.Api.GetBridgeDataAsync("b1", auth.ApiKey);
        var light = Assert.Single(data.Lights);
        Assert.Equal((lightId, "Lamp"), (light.Id, light.Name));

        // b2 is not in the discovery answer, so asking for its data gives 404.
        var unknown = await Assert.ThrowsAsync<ApiException<ProblemDetails>>(() => core.Api.GetBridgeDataAsync("b2", auth.ApiKey));
        Assert.Equal(404, unknown.StatusCode);
    }

    [Fact]
    public async Task TheModbusTestConnectsToAServerAndReportsAClosedPort()
    {
        using var server = new ModbusTcpServerStandIn();
        // Binding to port 0 and then stopping the listener yields a port that was just free, used
        // here as one with nothing listening.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        await using var core = await CoreServerHost.StartAsync();

        Assert.True((await core.Api.TestModbusConnectionAsync("127.0.0.1", server.Port)).Success);
        var closed = await core.Api.TestModbusConnectionAsync("127.0.0.1", closedPort);
        Assert.False(closed.Success);
        // Only the start of the message is fixed, so further detail after it does not break the
        // test.
        Assert.StartsWith($"Could not connect to Modbus TCP gateway at 127.0.0.1:{closedPort}.", closed.Message);
    }

    [Fact]
    public async Task ADmxDiagnosticStartsReportsAndStops()
    {
        using var box = new ErcBoxStandIn("DMX1", (byte)DeviceType.CalvavioDmxBox);
        await using var core = await CoreServerHost.StartAsync(new() { ["BoxSettings:Port"] = box.Port.ToString() });
        // The DMX box has to be discovered before the resource configuration that refers to it is
        // set.
        await CoreServerHost.WaitUntilAsync(async () => (await core.Api.GetDiscoveredDevicesAsync()).Length > 0, "the DMX box");
        await core.Api.SetResourceConfigAsync(CoreServerHost.Xml(new ResourceConfiguration
        {
            Devices = [new CfgDevice
            {
                Id = "Dmx", Type = DeviceType.CalvavioDmxBox, HardwareId = "DMX1",
                Fixtures = [new CfgDmxFixture { Name = "Fx", DmxChannel = 1, Channels = [new CfgDmxChannelDefinition { Name = "L", LightType = LightType.Dimmer }] }],
                Channels = [new CfgDeviceChannel { Id = 1, GroupName = "Fx", ExternalObjectName = "L", ResourceType = ResourceType.Light, LightType = LightType.Dimmer }],
            }],
        }));
        await core.Api.StartModulesAsync();

        var started = await core.Api.StartDmxDiagnosticAsync("Dmx", new DtoStartDmxDiagnostic { Pattern = DmxDiagnosticPattern.Constant5, DurationSeconds = 60 });
        Assert.Equal((true, DmxDiagnosticPattern.Constant5), (started.IsActive, started.Pattern));
        // The Constant5 pattern must make every channel of the frame received at the box equal to
        // 5.
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(box.LastDmxFrame is { } frame && frame.All(b => b == 5)), "a Constant5 frame");
        // The status route must count at least one successful send while the diagnostic is active.
        await CoreServerHost.WaitUntilAsync(async () => (await core.Api.GetDmxDiagnosticStatusAsync("Dmx")).SuccessfulSendCount > 0, "a counted send");

        var stopped = await core.Api.StopDmxDiagnosticAsync("Dmx");
        Assert.Equal((false, "Stopped"), (stopped.IsActive, stopped.StopReason));
        // Nothing is not a configured device, so asking for its status gives 404.
        var missing = await Assert.ThrowsAsync<ApiException<ProblemDetails>>(() => core.Api.GetDmxDiagnosticStatusAsync("Nothing"));
        Assert.Equal(404, missing.StatusCode);
    }

    [Fact]
    public async Task AFileIsUploadedListedAndDeletedPerConfiguration()
    {
        await using var core = await CoreServerHost.StartAsync();
        var modified = new DateTimeOffset(2024, 5, 6, 7, 8, 9, TimeSpan.Zero).ToUnixTimeMilliseconds();

        // Created and modified times are the same here. The listing is then checked for name,
        // length and modified time.
        await core.Api.FileUploadFileAsync("Audio", false, modified, modified,
            new FileParameter(new MemoryStream(Encoding.UTF8.GetBytes("sound")), "bell.wav", "application/octet-stream"));

        var file = Assert.Single(await core.Api.FileGetFileInfoListAsync("Audio", false));
        // 5 is the byte length of the UTF-8 text sound.
        Assert.Equal(("bell.wav", 5L, modified), (file.FileName, file.FileLength, file.ModifiedTimeUnixUtc));
        // Listing with true, or under Video, must not show the file that was uploaded as Audio
        // with false.
        Assert.Empty(await core.Api.FileGetFileInfoListAsync("Audio", true));
        Assert.Empty(await core.Api.FileGetFileInfoListAsync("Video", false));

        // Files are deleted by name within the same configuration name and flag used for the
        // upload.
        await core.Api.FileDeleteFilesAsync("Audio", false, ["bell.wav"]);
        Assert.Empty(await core.Api.FileGetFileInfoListAsync("Audio", false));
    }

    [Fact]
    public async Task AnUploadedLogFileIsForwardedToTheLogReceiver()
    {
        // RunContinuationsAsynchronously keeps the test's continuation off the receiver's request
        // thread.
        var received = new TaskCompletionSource<(string Reference, string[] Entries)>(TaskCreationOptions.RunContinuationsAsynchronously);
        await using var receiver = await LoopbackHttp.StartAsync(app => app.MapPost("/upload-log", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            // The form is expected to carry a zip in the file field and the reference as a form
            // value. Only the first call sets the result.
            using var zip = new ZipArchive(form.Files["file"]!.OpenReadStream());
            received.TrySetResult((form["reference"].ToString(), zip.Entries.Select(e => e.Name).ToArray()));
            return Results.Ok();
        }));
        await using var core = await CoreServerHost.StartAsync(new() { ["LogUpload:ServerUrl"] = receiver.Url + "upload-log" });
        var time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // The uploaded log file is named with the same day that the range passed next starts and
        // ends on, so it is the file that gets forwarded.
        await core.Api.LogUploadFileAsync(time, time, new FileParameter(new MemoryStream("{}"u8.ToArray()), "designer_20260308.json", "application/json"));
        await core.Api.LogUploadLogsToCalvavioAsync("Ticket-1", "20260308", "20260308");

        // Waits at most 10 s for the receiver to be called, and rethrows on timeout.
        var (reference, entries) = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("Ticket-1", reference);
        Assert.Equal(["designer_20260308.json"], entries);

        // A date range that covers no uploaded log makes the route fail with 500.
        var none = await Assert.ThrowsAsync<ApiException<ProblemDetails>>(() => core.Api.LogUploadLogsToCalvavioAsync("Ticket-2", "20250101", "20250102"));
        Assert.Equal(500, none.StatusCode);
    }

    [Fact]
    public async Task AnAudioBoxPublishesItsCapabilitiesAndFetchesItsConfiguration()
    {
        await using var core = await CoreServerHost.StartAsync();
        await core.Api.SetResourceConfigAsync(CoreServerHost.Xml(new ResourceConfiguration
        {
            Devices = [new CfgDevice
            {
                // card2 is disabled and so must be left out. AudioIsAsio is expected to come back
                // as IsAsio on the card setting, and MasterVolume 50 as 0.5.
                Id = "AB1", Type = DeviceType.CalvavioAudioBox, AudioIsAsio = true,
                AudioCards = [new CfgAudioCardSettings { AudioCardId = "card1", MasterVolume = 50 }, new CfgAudioCardSettings { AudioCardId = "card2", Enabled = false }],
            }],
        }));

        // Only the enabled card, its volume as a fraction.
        var configuration = await core.Api.GetAudioConfigurationAsync("AB1");
        var setting = Assert.Single(configuration.AudioCardSettingsList);
        Assert.Equal(("card1", 0.5, true), (setting.AudioCardId, setting.MasterVolume, setting.IsAsio));

        // Capabilities are published for AB1 and read back by device id. AB2 never published any,
        // so reading its capabilities gives 404.
        await core.Api.PublishAudioCapabilitiesAsync("AB1", new DtoAudioCapabilities
        {
            OperatingSystem = "Windows",
            AudioCards = [new DtoAudioCard { AudioCardId = "card1", IsAsio = true, OutputCount = 8 }],
            AudioInputDevices = ["mic"],
        });

        var capabilities = await core.Api.GetAudioCapabilitiesAsync("AB1");
        var card = Assert.Single(capabilities.AudioCards);
        Assert.Equal(("Windows", "card1", true, 8, "mic"), (capabilities.OperatingSystem, card.AudioCardId, card.IsAsio, card.OutputCount, capabilities.AudioInputDevices.Single()));
        var unknown = await Assert.ThrowsAsync<ApiException<ProblemDetails>>(() => core.Api.GetAudioCapabilitiesAsync("AB2"));
        Assert.Equal(404, unknown.StatusCode);
    }

    [Fact]
    public async Task ThePrepperPageAnswersAndItsQrCodeIsAPng()
    {
        await using var core = await CoreServerHost.StartAsync();
        using var http = new HttpClient();

        // The Prepper page is fetched directly as HTML by its path, next to the base URL.
        var page = await http.GetStringAsync(core.BaseUrl + "Prepper");
        Assert.Contains("<h1>Prepper</h1>", page);

        var png = await core.Api.GetPrepperQrCodeAsync();
        // Only the first four bytes are compared, which is the start of the PNG signature.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
    }

    /// <summary>Counts the core's NotifyBoxDiscoveryChange messages.</summary>
    private sealed class BoxChangeConnector : HubConnector, IAsyncDisposable
    {
        /// <summary>
        /// Incremented with Interlocked from the hub's callback thread and read with Volatile.Read
        /// by the test.
        /// </summary>
        private int _changes;

        /// <summary>
        /// The handler takes no arguments: only the arrival of each notification is counted.
        /// </summary>
        public BoxChangeConnector(string url) : base(url, false, "Operator") =>
            _hubConnection.On(ErcCoreHubFunctionNames.NotifyBoxDiscoveryChange, () => Interlocked.Increment(ref _changes));

        public int Changes => Volatile.Read(ref _changes);

        public async Task ConnectAsync()
        {
            await StartAsync();
            // Unlike CoreServerHost.ConnectAsync, this joins only GameControllers.
            await _hubConnection.InvokeAsync(ErcCoreHubFunctionNames.JoinGroup, "GameControllers");
        }

        public async ValueTask DisposeAsync() => await _hubConnection.DisposeAsync();
    }
}
