/*
 * Checks DMX output through ErcControlHost. A scene played on a DMX scene controller must reach
 * both a Calvavio DMX box, seen through its last frame, and an Enttec Pro interface, whose frames
 * FTDI writes to a file named by an environment variable. A diagnostic pattern must replace a
 * box's normal frames until StopDmxDiagnostic is called. Each test first lets UdpBoxManager
 * discover the box with hardware id DMX1, and waits for the device connection before sending
 * anything.
 */
using Calvavio.DeviceStandIns;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcControl.DmxControl;
using Calvavio.ErcControl.ErcBoxes;
using Calvavio.ErcPrimitives.Types;
using FTD2XX_NET;

namespace Calvavio.Tests.ErcControl;

[Collection("ErcControl")]
public class DmxTests
{
    /// <summary>
    /// Builds a device with one fixture Fx at the given DMX start channel, holding one light L,
    /// plus one device channel that points at Fx and L. Only the id, device type, start channel and
    /// light type vary between callers.
    /// </summary>
    private static CfgDevice Device(string id, DeviceType type, int dmxChannel, LightType lightType) => new()
    {
        Id = id, Type = type, HardwareId = "DMX1",
        Fixtures = [new CfgDmxFixture { Name = "Fx", DmxChannel = dmxChannel, Channels = [new CfgDmxChannelDefinition { Name = "L", LightType = lightType }] }],
        Channels = [new CfgDeviceChannel { Id = 1, GroupName = "Fx", ExternalObjectName = "L", ResourceType = ResourceType.Light, LightType = lightType }],
    };

    [Fact]
    public void SceneFrameReachesTheDmxBoxAndTheEnttecInterface()
    {
        var ftdiFile = Path.GetTempFileName();
        // Points FTDI's output at the temp file that LastEnttecFrame reads.
        Environment.SetEnvironmentVariable(FTDI.OutputVariable, ftdiFile);
        try
        {
            using var box = new ErcBoxStandIn("DMX1", (byte)DeviceType.CalvavioDmxBox);
            using var host = new ErcControlHost(ErcBoxIoTests.BoxSettings(box));
            var manager = host.Get<UdpBoxManager>();
            manager.Start();
            ErcControlHost.WaitUntil(() => manager.IsDiscovered("DMX1"), "discovery");
            var sceneId = Guid.NewGuid();
            var configuration = new ResourceConfiguration
            {
                Devices = [Device("Box", DeviceType.CalvavioDmxBox, 10, LightType.Rgb), Device("Usb", DeviceType.DmxEnttecPro, 1, LightType.SingleColor)],
                Lights = [new CfgLight { Id = "Par", LightType = LightType.Rgb, DeviceId = "Box", ChannelId = 1 },
                          new CfgLight { Id = "Spot", LightType = LightType.SingleColor, DeviceId = "Usb", ChannelId = 1 }],
                ExternalObjects = [new CfgExternalObject { Id = "Scenes", ObjectType = SmartObjectType.DmxSceneController }],
                DmxScenes = [new CfgDmxScene { Id = sceneId, Name = "S", Lights = [
                    new CfgDmxSceneLight { ObjectId = "Par", Intensity = 1, Color = "#FF8000" },
                    new CfgDmxSceneLight { ObjectId = "Spot", Intensity = .5, Color = "#FFFFFF" }] }],
            };
            // The scene controller is started with the configuration before the host loads it.
            host.Get<DmxSceneControllerService>().Start(configuration);
            host.Load(configuration);
            ErcControlHost.WaitUntil(() => host.Module().ConnectionState == DeviceConnectionState.Connected, "the DMX box connection");

            // The Designer stores a sequence's scene command as PlayScene.
            ErcControlHost.Command("Scenes", CommandType.PlayScene, new() { ["Scene"] = sceneId.ToString() });

            // Par starts at DMX channel 10, which is index 9 in the zero-based frame; full
            // intensity with #FF8000 gives 255, 128 and 0 on its three color channels.
            ErcControlHost.WaitUntil(() => box.LastDmxFrame is { } frame && frame[9] == 255 && frame[10] == 128 && frame[11] == 0, "the box frame");
            // Spot's single channel at DMX channel 1 is index 0, and half intensity of white gives
            // 128.
            ErcControlHost.WaitUntil(() => ErcControlHost.LastEnttecFrame(ftdiFile) is { } frame && frame[0] == 128, "the Enttec frame");
            // The Designer's light test sends the light's values as a Send command.
            ErcControlHost.Command("Spot", CommandType.Send, new() { ["ByteValue"] = 64 });
            // The ByteValue 64 appears unchanged in the frame.
            ErcControlHost.WaitUntil(() => ErcControlHost.LastEnttecFrame(ftdiFile) is { } frame && frame[0] == 64, "the Designer's light test");
            // The Designer's light effect test sets the light's values with HardSetOutputAttributes.
            ErcControlHost.Command("Spot", CommandType.HardSetOutputAttributes, new() { ["Intensity"] = .5 });
            // Intensity .5 again gives 128, the same byte the scene produced.
            ErcControlHost.WaitUntil(() => ErcControlHost.LastEnttecFrame(ftdiFile) is { } frame && frame[0] == 128, "the Designer's light effect test");
            host.Get<DmxSceneControllerService>().Stop();
        }
        finally
        {
            // The variable is cleared in finally so later tests do not write to this file.
            Environment.SetEnvironmentVariable(FTDI.OutputVariable, null);
        }
        File.Delete(ftdiFile);
    }

    [Fact]
    public void DiagnosticFramesReplaceTheOutputUntilStopped()
    {
        using var box = new ErcBoxStandIn("DMX1", (byte)DeviceType.CalvavioDmxBox);
        using var host = new ErcControlHost(ErcBoxIoTests.BoxSettings(box));
        var manager = host.Get<UdpBoxManager>();
        manager.Start();
        ErcControlHost.WaitUntil(() => manager.IsDiscovered("DMX1"), "discovery");
        host.Load(new ResourceConfiguration { Devices = [Device("Box", DeviceType.CalvavioDmxBox, 1, LightType.Dimmer)] });
        var device = (DmxDevice)host.Module();
        ErcControlHost.WaitUntil(() => device.ConnectionState == DeviceConnectionState.Connected, "the DMX box connection");

        // Constant5 fills every byte of the frame with 5.
        device.StartDmxDiagnostic(DmxDiagnosticPattern.Constant5, 60);
        ErcControlHost.WaitUntil(() => box.LastDmxFrame is { } frame && frame.All(b => b == 5), "a Constant5 frame");

        device.StartDmxDiagnostic(DmxDiagnosticPattern.Counter32, 60);
        // Byte 100 leaving 5 shows that Counter32 has replaced Constant5.
        ErcControlHost.WaitUntil(() => box.LastDmxFrame is { } frame && frame[100] != 5, "a Counter32 frame");
        var counted = box.LastDmxFrame!;
        // Counter32 writes a 32-bit number at offset 0 and again at offset 508, and fills bytes 4
        // to 507 with that number's low byte.
        var number = BitConverter.ToUInt32(counted, 0);
        Assert.Equal(number, BitConverter.ToUInt32(counted, 508));
        Assert.All(counted[4..508], b => Assert.Equal((byte)number, b));

        var status = device.StopDmxDiagnostic();
        Assert.False(status.IsActive);
        Assert.Equal("Stopped", status.StopReason);
        // Each successful send used one generated frame, so the generated count is at least the
        // sent count.
        Assert.True(status.SuccessfulSendCount > 0 && status.GeneratedFrameCount >= status.SuccessfulSendCount);
        // Byte 100 is 0 again once normal output resumes, because only the fixture at channel 1 is
        // configured.
        ErcControlHost.WaitUntil(() => box.LastDmxFrame is { } frame && frame[100] == 0, "the normal frame again");
    }
}
