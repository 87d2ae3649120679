using System.Text;
using Calvavio.DeviceStandIns;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcCoreWebClient;
using Calvavio.ErcPrimitives.Types;
using Calvavio.ExternalUdpInterface;
using Calvavio.Tests.ErcControl;
using FTD2XX_NET;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Calvavio.Tests.CoreServer;

/// <summary>What the core's scripts and the Designer's object tests and light defaults send reaches the receivers.</summary>
[Collection("CoreServer")]
public class CommandReceiverTests
{
    /// <summary>An I/O box with the outputs DoorMagnet, FanRelay, SirenRelay, Beacon (addresses 1-4) and the actuator Flap (5).</summary>
    private static ResourceConfiguration IoRoom() => new()
    {
        Devices = [new CfgDevice
        {
            // Channel ids 1 to 4 are outputs and 5 is the actuator, and each address equals its
            // id. BoxGot relies on this when it subtracts one from an address to get the box's
            // channel index.
            Id = "Box1", Type = DeviceType.CustomIoBox, HardwareId = "IO01",
            Channels = [.. Enumerable.Range(1, 5).Select(id => new CfgDeviceChannel { Id = id, Address = id, ResourceType = id == 5 ? ResourceType.Actuator : ResourceType.Output })]
        }],
        Outputs = [.. new[] { "DoorMagnet", "FanRelay", "SirenRelay", "Beacon" }.Select((id, i) => new CfgInputOutput { Id = id, DeviceId = "Box1", ChannelId = i + 1 })],
        Actuators = [new CfgActuator { Id = "Flap", DeviceId = "Box1", ChannelId = 5 }],
    };

    /// <summary>
    /// The caller owns and disposes the returned host. The box has to exist before this call
    /// because its port is what the core is told to use.
    /// </summary>
    private static async Task<CoreServerHost> StartAsync(ErcBoxStandIn box, ResourceConfiguration resources, LogicConfiguration logic)
    {
        var core = await CoreServerHost.StartAsync(new() { ["BoxSettings:Port"] = box.Port.ToString() });
        await core.Api.SetResourceConfigAsync(CoreServerHost.Xml(resources));
        // The effect is uploaded before the modules start so the Show script's playPattern can
        // find Glow.rxeffect. Its single frame colour is the one expected last on the DMX
        // channels, as (255, 128, 0).
        await core.Api.FileUploadFileAsync("LightEffect", false, 0, 0, new FileParameter(new MemoryStream(Encoding.UTF8.GetBytes(
            """{"version":1,"frameRate":10,"loop":true,"frames":[{"color":"#FF8000"}]}""")), "Glow.rxeffect", "application/json"));
        await core.Api.StartModulesAsync();
        await core.Api.SetLogicConfigAsync(CoreServerHost.Xml(logic));
        await core.Api.StartLogicsAsync();
        // Waiting for a Configuration acknowledgement keeps a test from sending commands to a box
        // the core has not configured yet.
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(box.Acknowledged.Any(m => m.MessageType == UdpPacketMessageType.Configuration)), "the box configured");
        return core;
    }

    /// <summary>The values the hub reported for an object include these, in this order.</summary>
    private static bool Reported(TestHubConnector hub, string objectId, params string[] values) =>
        InOrder(hub.DataPoints.Where(d => d.ObjectId == objectId).Select(d => d.Value), values);

    /// <summary>
    /// Walks seen once, moving an index into expected forward each time an item equals the next
    /// expected value. The result is true when every expected value was matched in order. Example:
    /// seen 1, 5, 0 against expected 1, 0 goes to 1 at the first item, skips 5, and reaches 2 at 0,
    /// so it is true. Seen 0, 1 only reaches 1, so it is false. An empty expected array is always
    /// true.
    /// </summary>
    private static bool InOrder<T>(IEnumerable<T> seen, T[] expected) =>
        seen.Aggregate(0, (found, item) => found < expected.Length && Equals(item, expected[found]) ? found + 1 : found) == expected.Length;

    [Fact]
    public async Task TheScriptFunctionsReachTheirReceivers()
    {
        // The temp file is named in the FTDI output variable before the core starts, so the Enttec
        // device's writes can be read back by EnttecColors.
        var ftdiFile = Path.GetTempFileName();
        Environment.SetEnvironmentVariable(FTDI.OutputVariable, ftdiFile);
        try
        {
            // Extends the I/O room with an Enttec device holding one RGB fixture at DMX channel 1,
            // the light Lamp on it, and the internal object Code that setVariable writes.
            var resources = IoRoom();
            resources.Devices = [.. resources.Devices, new CfgDevice
            {
                Id = "Usb", Type = DeviceType.DmxEnttecPro, HardwareId = "DMX1",
                Fixtures = [new CfgDmxFixture { Name = "Fx", DmxChannel = 1, Channels = [new CfgDmxChannelDefinition { Name = "L", LightType = LightType.Rgb }] }],
                Channels = [new CfgDeviceChannel { Id = 1, GroupName = "Fx", ExternalObjectName = "L", ResourceType = ResourceType.Light, LightType = LightType.Rgb }],
            }];
            resources.Lights = [new CfgLight { Id = "Lamp", LightType = LightType.Rgb, DeviceId = "Usb", ChannelId = 1 }];
            resources.InternalObjects = [new CfgInternalObject { Id = "Code" }];
            // Door and Fan drive their outputs through the lock and switch presentation types.
            // Siren's Launch event sets SirenRelay high. Show's custom script calls each script
            // function under test.
            var logic = new LogicConfiguration
            {
                LogicComponents =
                [
                    new CfgLogicComponent { Id = "Door", Title = "Door", PresentationType = PresentationType.Lock, OutputId = "DoorMagnet" },
                    new CfgLogicComponent { Id = "Fan", Title = "Fan", PresentationType = PresentationType.Switch, OutputId = "FanRelay" },
                    new CfgLogicComponent { Id = "Siren", Title = "Siren", PresentationType = PresentationType.Operation, Events = [new CfgEvent
                        { EventType = EventType.Launch, Commands = [new CfgCommand { ObjectId = "SirenRelay", CommandType = CommandType.SetHigh }] }] },
                    new CfgLogicComponent { Id = "Show", Title = "Show", PresentationType = PresentationType.Operation, UseCustomScript = true, Script = """
                        function onActivate() {
                            setLight('Lamp', 0, 0x0000FF, null, 100); transitionLight('Lamp', 1, 0x00FF00, null, 100, 0.1);
                            playPattern('Lamp', 2, 'Glow.rxeffect', true, 100, 1);
                            setPercentage('Flap', 0, 25); transitionPercentage('Flap', 1, 50, 0.1);
                            pulseTrain('Beacon', 0, 1, 1);
                            setVariable('Code', 0, '1234');
                            lock('Door', 0); unlock('Door', 1);
                            switchOn('Fan', 0); switchOff('Fan', 1);
                            launchOperation('Siren', 0, 1, 1);
                        }
                        function isFinished() { return false; }
                        """ },
                ],
            };
            using var box = new ErcBoxStandIn("IO01", (byte)DeviceType.CustomIoBox);
            await using var core = await StartAsync(box, resources, logic);
            await using var hub = await core.ConnectAsync();

            // Launching the Show task through the VisualTaskManager runs its onActivate, which
            // produces every effect awaited below.
            await hub.Invoke(ErcCoreHubFunctionNames.EnqueueAction, "VisualTaskManager", nameof(ActionType.Launch), new[] { DtoTypedAttribute.FromValue("TaskId", "Show") });

            // setLight, transitionLight and playPattern on the DMX channels (R, G, B).
            await CoreServerHost.WaitUntilAsync(() => Task.FromResult(InOrder(EnttecColors(ftdiFile), [(0, 0, 255), (0, 255, 0), (255, 128, 0)])), "the light's colours");
            // The actuator reports proportions as fractions, so setPercentage 25 and
            // transitionPercentage 50 show up as 0.25 and then 0.5.
            await CoreServerHost.WaitUntilAsync(() => Task.FromResult(Reported(hub, "Flap", "0.25", "0.5")), "the actuator's proportions");
            // A pulse train is recognised by a repeating OutputPulse reported for Beacon, not by a
            // value.
            await CoreServerHost.WaitUntilAsync(() => Task.FromResult(hub.DataPoints.Any(d => d.ObjectId == "Beacon" && d.OutputPulse is { Repeating: true })), "the pulse train");
            await CoreServerHost.WaitUntilAsync(() => Task.FromResult(Reported(hub, "Code", "1234")), "the variable");
            // lock and then unlock on the Door component must set its DoorMagnet output to 1 and
            // then to 0.
            await CoreServerHost.WaitUntilAsync(() => Task.FromResult(Reported(hub, "DoorMagnet", "1", "0")), "the lock closed and opened");
            await CoreServerHost.WaitUntilAsync(() => Task.FromResult(Reported(hub, "FanRelay", "1", "0")), "the switch on and off");
            // launchOperation runs Siren's Launch event, and that event's command sets SirenRelay
            // high.
            await CoreServerHost.WaitUntilAsync(() => Task.FromResult(Reported(hub, "SirenRelay", "1")), "the operation's effect");
        }
        finally
        {
            // The variable is cleared in finally so later tests in the collection do not write
            // into this test's file.
            Environment.SetEnvironmentVariable(FTDI.OutputVariable, null);
        }
        // The file is deleted only after the try block has ended, and with it the await using
        // scope that disposes the core.
        File.Delete(ftdiFile);
    }

    /// <summary>The first three channels of each whole Enttec packet written so far (7E 06 lenLo lenHi, start code 0, 512 channels, E7).</summary>
    private static IEnumerable<(int, int, int)> EnttecColors(string file)
    {
        // FileShare.ReadWrite is needed because the core may still be writing to the file while it
        // is being read.
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        // Cuts the bytes into 518-byte packets (4 header bytes, the start code plus 512 channels,
        // and 1 end byte) and drops a trailing partial one. Bytes 5 to 7 are DMX channels 1 to 3,
        // the fixture's R, G and B. Packet boundaries are counted from the start of the file, so
        // every packet written has to be exactly this length.
        return bytes.Chunk(4 + 513 + 1).Where(packet => packet.Length == 518).Select(packet => ((int)packet[5], (int)packet[6], (int)packet[7])).ToArray();
    }

    [Fact]
    public async Task TheDesignersOutputAndActuatorTestsReachTheBox()
    {
        using var box = new ErcBoxStandIn("IO01", (byte)DeviceType.CustomIoBox);
        await using var core = await StartAsync(box, IoRoom(), new LogicConfiguration());
        await using var hub = await core.ConnectAsync();

        // OutputTestControl's Set and Reset, ControlObjectModel's position (PercentageAttribute / 100).
        await hub.Invoke(ErcCoreHubFunctionNames.InvokeCommand, "Beacon", nameof(CommandType.SetHigh), null);
        await hub.Invoke(ErcCoreHubFunctionNames.InvokeCommand, "Beacon", nameof(CommandType.SetLow), null);
        // A position of 40 percent becomes the Proportion 0.4, which the core reports for Flap and
        // encodes for the box.
        await hub.Invoke(ErcCoreHubFunctionNames.InvokeCommand, "Flap", nameof(CommandType.SetRelativeOutput), new[] { DtoTypedAttribute.FromValue("Proportion", 40 / 100d) });

        // Each command at the box: the channel index, then the box command.
        bool BoxGot(int address, params byte[] commands) => InOrder(box.Acknowledged
            .Where(m => m.MessageType == UdpPacketMessageType.Command && m.Data[0] == address - 1).Select(m => m.Data[1]), commands);
        // Beacon is at address 4, so its commands carry channel index 3. SetHigh and SetLow must
        // arrive there as box commands 1 and then 0.
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(BoxGot(4, 1, 0)), "SetHigh and SetLow at the box");
        // Flap at address 5 must receive box command 3, which the next lines read back as the
        // SetProportion payload.
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(Reported(hub, "Flap", "0.4") && BoxGot(5, 3)), "the actuator's proportion at the box");
        // SetProportion carries a 10-bit signed value (full scale 511) in the top bits of three bytes.
        var proportion = box.Acknowledged.Last(m => m.MessageType == UdpPacketMessageType.Command && m.Data[1] == 3).Data;
        // Example: 0.4 * 511 is 204.4, which is truncated to 204. Bytes 2 to 4 are joined into a
        // 24-bit value, and shifting it right by 14 keeps its top 10 bits, which must equal 204.
        Assert.Equal((int)(0.4 * 511), ((proportion[2] << 16) | (proportion[3] << 8) | proportion[4]) >> 14);
    }

    [Fact]
    public async Task TheDesignersOnOffAndTestReachAHueRelayAndADmxOutput()
    {
        // The FTDI output is redirected as in the script test, but here only the last whole frame
        // is read, through ErcControlHost.LastEnttecFrame.
        var ftdiFile = Path.GetTempFileName();
        Environment.SetEnvironmentVariable(FTDI.OutputVariable, ftdiFile);
        try
        {
            // With the link button pressed, FindBridgeWithButtonPressedAsync returns the bridge id
            // and API key that the Hue device entry below uses.
            await using var bridge = new HueBridgeStandIn { LinkButtonPressed = true };
            var plugId = Guid.NewGuid();
            // The resource's id is plugId, which the Hue channel refers to through HueDeviceId.
            bridge.Add("light", new { id = plugId.ToString(), on = new { on = false }, metadata = new { name = "Plug" } });
            await bridge.StartAsync();
            await using var discovery = await LoopbackHttp.HueDiscoveryAsync(bridge);
            await using var core = await CoreServerHost.StartAsync(new() { ["HueBridgeDiscoveryUrl"] = discovery.Url });
            await using var hub = await core.ConnectAsync();
            var auth = await core.Api.FindBridgeWithButtonPressedAsync();
            // A Hue on/off device is imported as an Output; an Output placed on a DMX fixture's channel.
            await core.Api.SetResourceConfigAsync(CoreServerHost.Xml(new ResourceConfiguration
            {
                Devices =
                [
                    new CfgDevice { Id = "Hue", Type = DeviceType.HueBridge, HardwareId = auth.BridgeId, HueApiKey = auth.ApiKey,
                        Channels = [new CfgDeviceChannel { Id = 1, ResourceType = ResourceType.Output, HueDeviceId = plugId, HueDeviceType = "light" }] },
                    new CfgDevice { Id = "Usb", Type = DeviceType.DmxEnttecPro, HardwareId = "DMX1",
                        Fixtures = [new CfgDmxFixture { Name = "Fx", DmxChannel = 1, Channels = [new CfgDmxChannelDefinition { Name = "O", ResourceType = ResourceType.Output }] }],
                        Channels = [new CfgDeviceChannel { Id = 1, GroupName = "Fx", ExternalObjectName = "O", ResourceType = ResourceType.Output }] },
                ],
                Outputs = [new CfgInputOutput { Id = "Plug", DeviceId = "Hue", ChannelId = 1 }, new CfgInputOutput { Id = "Smoke", DeviceId = "Usb", ChannelId = 1 }],
            }));
            await core.Api.StartModulesAsync();

            // The effects' On/Off, then the output test's Set/Reset.
            bool?[] plug = [];
            // Each step sends one command to both outputs and then waits at both receivers. plug
            // collects the expected on values so far; after the second step it holds true, false,
            // and the plug's PUTs at the bridge must contain that sequence in order.
            foreach (var (type, on) in new[] { (CommandType.On, true), (CommandType.Off, false), (CommandType.SetHigh, true), (CommandType.SetLow, false) })
            {
                foreach (var id in new[] { "Plug", "Smoke" })
                    await hub.Invoke(ErcCoreHubFunctionNames.InvokeCommand, id, type.ToString(), null);
                plug = [.. plug, on];
                // A PUT without an on.on field yields null. Since null never equals an expected
                // value, InOrder just passes over it.
                await CoreServerHost.WaitUntilAsync(() => Task.FromResult(InOrder(bridge.Puts.Where(p => p.Id == plugId).Select(p => p.Body["on"]?["on"]?.GetValue<bool>()), plug)), $"{type} at the bridge");
                // frame[0] is taken as the Smoke output's DMX channel 1, so it must read 255 for
                // on and 0 for off. Only the last whole frame counts.
                await CoreServerHost.WaitUntilAsync(() => Task.FromResult(ErcControlHost.LastEnttecFrame(ftdiFile) is { } frame && frame[0] == (on ? 255 : 0)), $"{type} in the DMX frame");
            }
        }
        finally
        {
            // The variable is cleared before the ftdi file is deleted, and after the core is
            // disposed.
            Environment.SetEnvironmentVariable(FTDI.OutputVariable, null);
        }
        File.Delete(ftdiFile);
    }

    [Fact]
    public async Task AHueLightTakesItsResetDefaultAndAScriptsFadeAndTheVariablesAreReset()
    {
        await using var bridge = new HueBridgeStandIn { LinkButtonPressed = true };
        var lightId = Guid.NewGuid();
        // lightId ties this resource to the channel's HueDeviceId. Its starting brightness is 0,
        // unlike either value awaited later.
        bridge.Add("light", new { id = lightId.ToString(), on = new { on = false }, dimming = new { brightness = 0.0 }, metadata = new { name = "Lamp" } });
        await bridge.StartAsync();
        await using var discovery = await LoopbackHttp.HueDiscoveryAsync(bridge);
        await using var core = await CoreServerHost.StartAsync(new() { ["HueBridgeDiscoveryUrl"] = discovery.Url });
        await using var hub = await core.ConnectAsync();
        // The Designer's room setup links the bridge with its button pressed.
        var auth = await core.Api.FindBridgeWithButtonPressedAsync();

        await core.Api.SetResourceConfigAsync(CoreServerHost.Xml(new ResourceConfiguration
        {
            Devices = [new CfgDevice
            {
                Id = "Hue", Type = DeviceType.HueBridge, HardwareId = auth.BridgeId, HueApiKey = auth.ApiKey,
                Channels = [new CfgDeviceChannel { Id = 1, ResourceType = ResourceType.Light, LightType = LightType.Hue, HueDeviceId = lightId, HueDeviceType = "light" }]
            }],
            Lights = [new CfgLight { Id = "Lamp", LightType = LightType.Hue, DeviceId = "Hue", ChannelId = 1 }],
            InternalObjects = [new CfgInternalObject { Id = "Code" }],
        }));
        await core.Api.StartModulesAsync();
        // As LightViewModel.SaveDefault writes a Hue light's reset settings (its level only).
        var intensity = TypeHelper.ToStringAndType(0.5, out var dataType);
        var logic = new LogicConfiguration();
        // The reset default is added before SetLogicConfigAsync so it is part of the logic the
        // core then starts.
        logic.ResetDefaults.Commands.Add(new CfgCommand { ObjectId = "Lamp", CommandType = CommandType.Send, Attributes = [new CfgAttribute { Name = "Intensity", Value = intensity, DataType = dataType }] });
        await core.Api.SetLogicConfigAsync(CoreServerHost.Xml(logic));
        await core.Api.StartLogicsAsync();
        // The Designer's variable test.
        await hub.Invoke(ErcCoreHubFunctionNames.InvokeCommand, "Code", nameof(CommandType.SetValue), new[] { DtoTypedAttribute.FromValue("Param", "1234") });
        // Code has to hold 1234 first so the reset can be seen changing it to an empty string.
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(Reported(hub, "Code", "1234")), "the variable set");

        // Brightness is compared with exact double equality, so the core must send exactly 50 and
        // 25.
        bool BridgeGot(double brightness) => bridge.Puts.Any(p => p.Id == lightId && p.Body["dimming"]?["brightness"]?.GetValue<double>() == brightness);

        // ResetGame through the GameController is expected both to apply the reset defaults and to
        // reset the variables, as the next two waits check.
        await hub.Invoke(ErcCoreHubFunctionNames.EnqueueAction, "GameController", nameof(ActionType.ResetGame), Array.Empty<DtoTypedAttribute>());

        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(BridgeGot(50)), "the light's reset default at the bridge");
        // The values reported for Code must contain 1234 followed by an empty string.
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(Reported(hub, "Code", "1234", "")), "the variable reset");
        // A script's transitionLight.
        await hub.Invoke(ErcCoreHubFunctionNames.InvokeCommand, "Lamp", nameof(CommandType.Fade), new[] { DtoTypedAttribute.FromValue("Intensity", 0.25), DtoTypedAttribute.FromValue("Duration", TimeSpan.FromSeconds(1)) });
        // A Fade to Intensity 0.25 over one second must end in a PUT with brightness 25.
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(BridgeGot(25)), "the script's fade at the bridge");
    }
}
