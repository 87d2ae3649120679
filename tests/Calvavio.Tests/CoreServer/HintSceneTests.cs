/*
 * Tests that a hint carrying a light scene drives the DMX box and then releases the scene. The
 * core gets one RGB fixture starting at DMX channel 1, a light Spot on it, a scene controller, and
 * a scene that sets Spot to #FF0000. Red and Dark check the first three bytes of the box's last
 * DMX frame, which are the fixture's red, green and blue values: #FF0000 gives 255, 0, 0.
 */
using Calvavio.DeviceStandIns;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcCoreWebClient;
using Calvavio.ErcPrimitives.Types;

namespace Calvavio.Tests.CoreServer;

[Collection("CoreServer")]
public class HintSceneTests
{
    [Fact]
    public async Task ALightHintsSceneLightsTheDmxLightUntilTheNextHintOrTheHintDurationEnds()
    {
        using var box = new ErcBoxStandIn("DMX1", (byte)DeviceType.CalvavioDmxBox);
        await using var core = await CoreServerHost.StartAsync(new() { ["BoxSettings:Port"] = box.Port.ToString() });
        var sceneId = Guid.NewGuid();
        await core.Api.SetResourceConfigAsync(CoreServerHost.Xml(new ResourceConfiguration
        {
            Devices = [new CfgDevice
            {
                Id = "Box", Type = DeviceType.CalvavioDmxBox, HardwareId = "DMX1",
                Fixtures = [new CfgDmxFixture { Name = "Fx", DmxChannel = 1, Channels = [new CfgDmxChannelDefinition { Name = "L", LightType = LightType.Rgb }] }],
                Channels = [new CfgDeviceChannel { Id = 1, GroupName = "Fx", ExternalObjectName = "L", ResourceType = ResourceType.Light, LightType = LightType.Rgb }],
            }],
            Lights = [new CfgLight { Id = "Spot", LightType = LightType.Rgb, DeviceId = "Box", ChannelId = 1 }],
            ExternalObjects = [new CfgExternalObject { Id = "Scenes", ObjectType = SmartObjectType.DmxSceneController }],
            DmxScenes = [new CfgDmxScene { Id = sceneId, Name = "S", Lights = [new CfgDmxSceneLight { ObjectId = "Spot", Color = "#FF0000" }] }],
        }));
        // The hint duration of two seconds is what later releases the second light hint without
        // any further hint.
        await core.Api.SetLogicConfigAsync(CoreServerHost.Xml(new LogicConfiguration { Languages = ["English"], HintDuration = TimeSpan.FromSeconds(2) }));
        await core.Api.StartModulesAsync();
        // The hint has an empty text and only a light scene, and it is shown twice.
        var lightHint = new DtoHint { Text = "", LightScenes = [new CfgHintScene { ControllerId = "Scenes", SceneId = sceneId }] };
        bool Red() => box.LastDmxFrame is { } frame && frame[0] == 255 && frame[1] == 0 && frame[2] == 0;
        bool Dark() => box.LastDmxFrame is { } frame && frame[0] == 0 && frame[1] == 0 && frame[2] == 0;

        await core.Api.ShowHintAsync(lightHint);
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(Red()), "the hint's scene on the light");
        // A text hint replaces the light hint.
        await core.Api.ShowHintAsync(new DtoHint { Text = "Look up" });
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(Dark()), "the scene released by the next hint");
        await core.Api.ShowHintAsync(lightHint);
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(Red()), "the hint's scene again");
        // No other hint follows this time, so going dark depends only on the two-second hint
        // duration running out.
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(Dark()), "the scene released after the hint duration");
    }
}
