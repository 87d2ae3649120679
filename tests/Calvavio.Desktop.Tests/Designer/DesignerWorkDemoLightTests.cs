using System.Drawing;
using Calvavio.DeviceStandIns;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcCoreWebClient;
using Calvavio.ErcPrimitives.Types;
using Calvavio.Tests.CoreServer;

namespace Calvavio.Desktop.Tests.Designer;

/// <summary>
/// The work and demo light presets as the Designer saves them, switched by the Game Host's tiles on the
/// real core with a DMX box and a Hue bridge. The presets hold what LightViewModel.SaveOverrideDefaults
/// writes: a Send per light from LightViewModel.SaveDefault (LightSettingsModel.GetAttributes: ByteValue
/// or Intensity, Color) and a Scene for the bridge's scene controller from
/// ExternalObjectViewModel.AddSceneDefaults (LightSettingsModel and ExternalObjectModel need WPF).
/// </summary>
[Collection("CoreServer")]
public class DesignerWorkDemoLightTests
{
    [Fact]
    public async Task WorkAndDemoLaySavedValuesAndTheWorkSceneOverTheGamesLightsAndOffGivesThemBack()
    {
        // The pressed link button lets FindBridgeWithButtonPressedAsync below return the bridge id
        // and API key that the Hue device entry is given.
        await using var bridge = new HueBridgeStandIn { LinkButtonPressed = true };
        Guid lampId = Guid.NewGuid(), workScene = Guid.NewGuid();
        bridge.Add("light", new { id = lampId.ToString(), on = new { on = false }, dimming = new { brightness = 0.0 }, metadata = new { name = "Lamp" } });
        // The Work scene sets the lamp to brightness 30, the value the check after the work switch
        // looks for among the lamp's PUTs.
        bridge.Add("scene", new { id = workScene.ToString(), metadata = new { name = "Work" },
            actions = new[] { new { target = new { rid = lampId.ToString(), rtype = "light" }, action = new { dimming = new { brightness = 30.0 } } } } });
        await bridge.StartAsync();
        await using var discovery = await LoopbackHttp.HueDiscoveryAsync(bridge);
        using var box = new ErcBoxStandIn("DMX1", (byte)DeviceType.CalvavioDmxBox);
        await using var core = await CoreServerHost.StartAsync(new() { ["BoxSettings:Port"] = box.Port.ToString(), ["HueBridgeDiscoveryUrl"] = discovery.Url });
        await using var hub = await core.ConnectAsync();
        var auth = await core.Api.FindBridgeWithButtonPressedAsync();
        await core.Api.SetResourceConfigAsync(CoreServerHost.Xml(new ResourceConfiguration
        {
            Devices =
            [
                new CfgDevice
                {
                    // The fixture starts at DMX channel 1 with the RGB channel L first and the
                    // dimmer D at offset 3, so frame bytes 0 to 2 are Par's red, green and blue
                    // and byte 3 is Dim.
                    Id = "Box", Type = DeviceType.CalvavioDmxBox, HardwareId = "DMX1",
                    Fixtures = [new CfgDmxFixture { Name = "Fx", DmxChannel = 1, Channels =
                        [new CfgDmxChannelDefinition { Name = "L", LightType = LightType.Rgb }, new CfgDmxChannelDefinition { Name = "D", Offset = 3 }] }],
                    Channels =
                    [
                        new CfgDeviceChannel { Id = 1, GroupName = "Fx", ExternalObjectName = "L", ResourceType = ResourceType.Light, LightType = LightType.Rgb },
                        new CfgDeviceChannel { Id = 2, GroupName = "Fx", ExternalObjectName = "D", ResourceType = ResourceType.Light, LightType = LightType.Dimmer },
                    ],
                },
                new CfgDevice
                {
                    Id = "Hue", Type = DeviceType.HueBridge, HardwareId = auth.BridgeId, HueApiKey = auth.ApiKey,
                    Channels = [new CfgDeviceChannel { Id = 1, ResourceType = ResourceType.SmartObject, ExternalObjectType = SmartObjectType.HueSceneController }],
                },
            ],
            Lights = [new CfgLight { Id = "Par", LightType = LightType.Rgb, DeviceId = "Box", ChannelId = 1 }, new CfgLight { Id = "Dim", LightType = LightType.Dimmer, DeviceId = "Box", ChannelId = 2 }],
            ExternalObjects = [new CfgExternalObject { Id = "HueScenes", ObjectType = SmartObjectType.HueSceneController, DeviceId = "Hue", ChannelId = 1 }],
        }));
        // Modules start only after the resource configuration above is in place.
        await core.Api.StartModulesAsync();
        // ToStringAndType yields the attribute's text and its data type, which is the form a saved
        // attribute carries.
        CfgAttribute Attribute(string name, object value) => new() { Name = name, Value = value.ToStringAndType(out var type), DataType = type };
        CfgCommand Send(string light, params CfgAttribute[] attributes) => new() { ObjectId = light, CommandType = CommandType.Send, Attributes = attributes };
        var work = new CfgDefaults();
        // Work: Par at intensity 1.0 in orange (255, 128, 0) and Dim at byte 200, expected as
        // frame 255, 128, 0, 200.
        work.Commands.Add(Send("Par", Attribute("Intensity", 1.0), Attribute("Color", Color.FromArgb(255, 255, 128, 0))));
        work.Commands.Add(Send("Dim", Attribute("ByteValue", 200)));
        // The scene controller gets a Scene command whose value is the Work scene's id as text.
        work.Commands.Add(new CfgCommand { ObjectId = "HueScenes", CommandType = CommandType.Scene,
            Attributes = [new CfgAttribute { Name = "Scene", Value = workScene.ToString(), DataType = DataType.Unknown }] });
        var demo = new CfgDefaults();
        // Demo: blue at intensity 0.5 gives 255 × 0.5 = 127.5, seen as 128 in the frame, and Dim
        // at intensity 0.2 gives 255 × 0.2 = 51, so the frame is expected as 0, 0, 128, 51.
        demo.Commands.Add(Send("Par", Attribute("Intensity", 0.5), Attribute("Color", Color.FromArgb(255, 0, 0, 255))));
        demo.Commands.Add(Send("Dim", Attribute("Intensity", 0.2)));
        // Logics start only after the configuration holding both default sets is applied.
        await core.Api.SetLogicConfigAsync(CoreServerHost.Xml(new LogicConfiguration { Languages = ["English"], WorkLightDefaults = work, DemoLightDefaults = demo }));
        await core.Api.StartLogicsAsync();

        // Compares only the first four bytes of the last frame, and is false until any frame has
        // arrived.
        bool Frame(params byte[] values) => box.LastDmxFrame is { } frame && frame.Take(4).SequenceEqual(values);
        // Uses the last state reported for the id, so an older On doesn't count once a later Off
        // has arrived.
        bool On(string id) => hub.TaskStates.LastOrDefault(s => s.Id == id)?.IsOn == true;
        // True when any PUT addressed to the lamp has a body that matches the predicate.
        bool Lamp(Func<System.Text.Json.Nodes.JsonObject, bool> body) => bridge.Puts.Any(p => p.Id == lampId && body(p.Body));
        // The game's values, as the Designer's light test sends them.
        await hub.Invoke(ErcCoreHubFunctionNames.InvokeCommand, "Par", nameof(CommandType.Send), new[] { DtoTypedAttribute.FromValue("Intensity", 1.0), DtoTypedAttribute.FromValue("Color", Color.FromArgb(255, 0, 255, 0)) });
        // Green at full intensity and Dim at byte 10 make the frame 0, 255, 0, 10, which the demo
        // Off must bring back at the end.
        await hub.Invoke(ErcCoreHubFunctionNames.InvokeCommand, "Dim", nameof(CommandType.Send), new[] { DtoTypedAttribute.FromValue("ByteValue", 10) });
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(Frame(0, 255, 0, 10)), "the game's values");
        // The Game Host's switch tiles (VisualTasksService.ExecuteFunctionAsync).
        Task Switch(string id, ActionType action) => hub.Invoke(ErcCoreHubFunctionNames.EnqueueAction, "VisualTaskManager", action.ToString(), new[] { DtoTypedAttribute.FromValue("TaskId", id) });

        // Work On must replace the game's values and mark System.WorkLight on.
        await Switch(EmergencyControlCatalog.WorkLight, ActionType.SwitchOn);
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(Frame(255, 128, 0, 200) && On("System.WorkLight")), "the work values");
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(Lamp(b => b["dimming"]?["brightness"]?.GetValue<double>() == 30)), "the work scene on the lamp");
        // Demo On replaces work: the demo frame must appear, demo must be on, and work must have
        // been switched off.
        await Switch(EmergencyControlCatalog.DemoLight, ActionType.SwitchOn);
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(Frame(0, 0, 128, 51) && On("System.DemoLight") && !On("System.WorkLight")), "the demo values");
        // Leaving work must release its scene, which shows up as a PUT switching the lamp off.
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(Lamp(b => b["on"]?["on"]?.GetValue<bool>() == false)), "the work scene released");
        await Switch(EmergencyControlCatalog.DemoLight, ActionType.SwitchOff);
        // Demo Off with no other preset on returns the game's values 0, 255, 0, 10.
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(Frame(0, 255, 0, 10) && !On("System.DemoLight")), "the game's values back");
    }
}
