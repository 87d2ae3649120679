using Calvavio.DeviceStandIns;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcCoreWebClient;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcPrimitives.Types;
using Calvavio.Tests.CoreServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using static Calvavio.Desktop.Tests.Designer.DesignerEffectsTests;

namespace Calvavio.Desktop.Tests.Designer;

/// <summary>A Hue bridge's scenes and light as the Designer builds them, run by the core against the bridge stand-in.</summary>
[Collection("CoreServer")]
public class DesignerHueScenesTests
{
    [Fact]
    public async Task TheBridgesSceneControllerPlaysTheResetSceneTheEffectAndTheHintAndAHueLightTakesAColourFade()
    {
        await using var bridge = new HueBridgeStandIn { LinkButtonPressed = true };
        Guid lampId = Guid.NewGuid(), calm = Guid.NewGuid(), alarm = Guid.NewGuid();
        bridge.Add("light", new { id = lampId.ToString(), on = new { on = false }, dimming = new { brightness = 0.0 }, metadata = new { name = "Lamp" } });
        bridge.Add("scene", new { id = calm.ToString(), metadata = new { name = "Calm" }, actions = Array.Empty<object>() });
        bridge.Add("scene", new { id = alarm.ToString(), metadata = new { name = "Alarm" },
            actions = new[] { new { target = new { rid = lampId.ToString(), rtype = "light" }, action = new { dimming = new { brightness = 30.0 } } } } });
        await bridge.StartAsync();
        await using var discovery = await LoopbackHttp.HueDiscoveryAsync(bridge);
        await using var core = await CoreServerHost.StartAsync(new() { ["HueBridgeDiscoveryUrl"] = discovery.Url });
        await using var hub = await core.ConnectAsync();
        var auth = await core.Api.FindBridgeWithButtonPressedAsync();

        // DeviceViewModel.NewDevice makes the Hue Bridge profile's channels (numbered from 1), DeviceModel's Hue
        // import adds the light's channel after them; DeviceViewModel.SaveRoom writes both (all WPF at run time).
        var profile = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory).AddJsonFile("profiles_devices.json").Build()
            .GetSection("DeviceProfiles").Get<List<DeviceProfile>>()!.Single(p => p.DeviceType == DeviceType.HueBridge);
        var sceneChannel = profile.Channels.Single(c => c.ObjectType == SmartObjectType.HueSceneController);
        // The scene controller created on that channel (DeviceChannelModel.CreateAndAttachNewObject), saved by
        // ExternalObjectViewModel.SaveRoom; its reset scene, chosen from the bridge's scenes, as AddSceneDefaults
        // writes it for an object with HasSceneDefaults (ExternalObjectModel needs WPF).
        const string controller = "HueScenes";
        var logic = new LogicConfiguration { Languages = ["English"] };
        logic.ResetDefaults.Commands.Add(new CfgCommand { ObjectId = controller, CommandType = CommandType.Scene,
            Attributes = [new CfgAttribute { Name = "Scene", Value = calm.ToString(), DataType = DataType.Unknown }] });
        // The effects as the function bar offers them and CommandModel writes them (WPF): PlayScene with the
        // bridge scene's id, and for a Hue light the colour fields of an Rgb light.
        var show = new CfgLogicComponent { Id = "Show", Title = "Show", PresentationType = PresentationType.Operation };
        show.Events = [new CfgEvent { EventType = EventType.Launch, Commands =
        [
            Effect(controller, Offered(CommandType.PlayScene, ResourceType.SmartObject, SmartObjectType.HueSceneController), ("Scene", alarm.ToString())),
            Effect("Lamp", Offered(CommandType.Fade, ResourceType.Light, light: LightType.Hue),
                ("Intensity", 0.8), ("Color", System.Drawing.Color.FromArgb(255, 255, 0, 0)), ("Duration", TimeSpan.Zero)),
        ] }];
        logic.LogicComponents = [show];
        await core.Api.SetResourceConfigAsync(CoreServerHost.Xml(new ResourceConfiguration
        {
            Devices = [new CfgDevice
            {
                Id = "Hue", ProfileName = profile.ProfileName, Type = DeviceType.HueBridge, HardwareId = auth.BridgeId, HueApiKey = auth.ApiKey,
                HueScenes = [new CfgHueScene { Id = calm, Name = "Calm" }, new CfgHueScene { Id = alarm, Name = "Alarm" }],
                Channels =
                [
                    new CfgDeviceChannel { Id = 1, ExternalObjectName = sceneChannel.ExternalObjectName, ResourceType = sceneChannel.Capabilities[0],
                        Capabilities = sceneChannel.Capabilities, ExternalObjectType = sceneChannel.ObjectType.Value },
                    new CfgDeviceChannel { Id = 2, ExternalObjectName = "light-Lamp", ResourceType = ResourceType.Light, Capabilities = [ResourceType.Light],
                        LightType = LightType.Hue, HueDeviceId = lampId, HueDeviceType = "light" },
                ]
            }],
            Lights = [new CfgLight { Id = "Lamp", LightType = LightType.Hue, DeviceId = "Hue", ChannelId = 2 }],
            ExternalObjects = [new CfgExternalObject { Id = controller, ObjectType = sceneChannel.ObjectType.Value, DeviceId = "Hue", ChannelId = 1 }],
        }));
        await core.Api.StartModulesAsync();
        await core.Api.SetLogicConfigAsync(CoreServerHost.Xml(logic));
        await core.Api.StartLogicsAsync();

        bool Recalled(Guid scene) => bridge.Puts.Any(p => p.Type == "scene" && p.Id == scene && p.Body["recall"]?["action"]?.GetValue<string>() == "active");
        bool Lamp(Func<System.Text.Json.Nodes.JsonObject, bool> body) => bridge.Puts.Any(p => p.Id == lampId && body(p.Body));

        await hub.Invoke(ErcCoreHubFunctionNames.EnqueueAction, "GameController", nameof(ActionType.ResetGame), Array.Empty<DtoTypedAttribute>());
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(Recalled(calm)), "the reset scene recalled");
        await hub.Invoke(ErcCoreHubFunctionNames.EnqueueAction, "VisualTaskManager", nameof(ActionType.Launch), new[] { DtoTypedAttribute.FromValue("TaskId", "Show") });
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(Recalled(alarm)), "the effect's scene recalled");
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(Lamp(b => b["color"]?["xy"] is not null && b["dimming"]?["brightness"]?.GetValue<double>() == 80)), "the lamp's colour");
        // The hint test (ConnectionService) sends the hint's scenes; HintPropertiesView offers a picker of its
        // bridge's Hue scenes for each controller with scene defaults. The core lays the scene's lights over.
        var hint = new HintModel("Hint1", null) { Type = HintType.Light };
        hint.SetScene(controller, alarm);
        await core.Api.ShowHintAsync(new DtoHint { LightScenes = hint.GetLightScenes() });
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(Lamp(b => b["dimming"]?["brightness"]?.GetValue<double>() == 30)), "the hint's scene on the lamp");
    }
}
