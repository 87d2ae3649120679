using System.Text;
using Calvavio.DeviceStandIns;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcCoreWebClient;
using Calvavio.ErcPrimitives.Types;
using Calvavio.ExternalUdpInterface;

namespace Calvavio.Tests.CoreServer;

[Collection("CoreServer")]
public class BoxStartAndUploadTests
{
    [Fact]
    public async Task ABoxThatAnswersAfterTheModulesStartedGetsItsOutputCommands()
    {
        var port = TestPorts.GetFree();
        await using var core = await CoreServerHost.StartAsync(new() { ["BoxSettings:Port"] = port.ToString() });
        await using var hub = await core.ConnectAsync();
        await core.Api.SetResourceConfigAsync(CoreServerHost.Xml(new ResourceConfiguration
        {
            Devices = [new CfgDevice
            {
                Id = "Box1", Type = DeviceType.CustomIoBox, HardwareId = "IO01",
                Channels = [new CfgDeviceChannel { Id = 1, Address = 1, ResourceType = ResourceType.Output }]
            }],
            Outputs = [new CfgInputOutput { Id = "Lamp", DeviceId = "Box1", ChannelId = 1 }],
        }));
        await core.Api.StartModulesAsync();

        // The box is constructed only now, after the modules have started. The Configuration
        // acknowledgement shows the core still configured a box that appeared late.
        using var box = new ErcBoxStandIn("IO01", (byte)DeviceType.CustomIoBox, port: port);
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(box.Acknowledged.Any(m => m.MessageType == UdpPacketMessageType.Configuration)), "the box configured");
        // SetHigh is sent to the output Lamp by its id. The core has to route it to channel 1 of
        // Box1, which shows up as a Command acknowledgement at the box.
        await hub.Invoke(ErcCoreHubFunctionNames.InvokeCommand, "Lamp", nameof(CommandType.SetHigh), Array.Empty<DtoTypedAttribute>());
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(box.Acknowledged.Any(m => m.MessageType == UdpPacketMessageType.Command)), "the output command at the box");
    }

    [Fact]
    public async Task AnUploadedFileKeepsTheModifiedTimeSent()
    {
        await using var core = await CoreServerHost.StartAsync();
        // The created and modified times differ, so a server that stored the created time in place
        // of the modified time would fail the final assertion.
        var created = new DateTimeOffset(2024, 5, 6, 7, 8, 9, TimeSpan.Zero).ToUnixTimeMilliseconds();
        var modified = new DateTimeOffset(2025, 1, 2, 3, 4, 5, TimeSpan.Zero).ToUnixTimeMilliseconds();

        await core.Api.FileUploadFileAsync("Audio", false, created, modified,
            new FileParameter(new MemoryStream(Encoding.UTF8.GetBytes("sound")), "bell.wav", "application/octet-stream"));

        // Assert.Single also requires that exactly one file is listed under Audio before the times
        // are compared.
        Assert.Equal(modified, Assert.Single(await core.Api.FileGetFileInfoListAsync("Audio", false)).ModifiedTimeUnixUtc);
    }
}
