/*
 * Tests that a scene light playing a pattern file, instead of a fixed colour, is read from the
 * uploaded LightEffect category again each time the modules start. The loop uploads Glow.rxeffect
 * twice, each time with a different single-frame colour. After each upload it starts the modules,
 * plays the scene over the hub, and waits for that colour at the DMX box.
 */
using System.Text;
using Calvavio.DeviceStandIns;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcCoreWebClient;
using Calvavio.ErcPrimitives.Types;

namespace Calvavio.Tests.CoreServer;

[Collection("CoreServer")]
public class LightPatternFileTests
{
    [Fact]
    public async Task AnUploadedLightPatternOfASceneReachesTheDmxBoxAndIsReadAnewAfterAReupload()
    {
        // The port is taken first so that the core and the box can both be given it. This lets the
        // box be created after the core.
        var port = TestPorts.GetFree();
        await using var core = await CoreServerHost.StartAsync(new() { ["BoxSettings:Port"] = port.ToString() });
        await using var hub = await core.ConnectAsync();
        using var box = new ErcBoxStandIn("DMX1", (byte)DeviceType.CalvavioDmxBox, port: port);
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
            DmxScenes = [new CfgDmxScene { Id = sceneId, Name = "S", Lights = [new CfgDmxSceneLight { ObjectId = "Spot", HasSceneValue = false, PatternFile = "Glow.rxeffect" }] }],
        }));

        // The Designer uploads the room's LightEffect folder before it starts the modules.
        foreach (var (color, red, blue) in new[] { ("#FF8000", 255, 0), ("#0080FF", 0, 255) })
        {
            // The $$ raw string keeps single braces literal, so only {{color}} is filled in. Each
            // upload is a one-frame looping pattern with the same file name, so the second upload
            // replaces the first.
            await core.Api.FileUploadFileAsync("LightEffect", false, 0, 0, new FileParameter(new MemoryStream(Encoding.UTF8.GetBytes(
                $$"""{"version":1,"frameRate":10,"loop":true,"frames":[{"color":"{{color}}"}]}""")), "Glow.rxeffect", "application/json"));
            // Modules are started again after the second upload, and the new file content has to
            // be read on that start.
            await core.Api.StartModulesAsync();
            await hub.Invoke(ErcCoreHubFunctionNames.InvokeCommand, "Scenes", nameof(CommandType.PlayScene),
                new[] { new DtoTypedAttribute { Name = "Scene", Value = sceneId.ToString(), DataType = DataType.String } });
            // Both colours have 80 as their middle hex byte, so green is 128 each time. #FF8000
            // gives 255, 128, 0 and #0080FF gives 0, 128, 255.
            await CoreServerHost.WaitUntilAsync(() => Task.FromResult(box.LastDmxFrame is { } frame && frame[0] == red && frame[1] == 128 && frame[2] == blue), $"the pattern's colour {color} at the box");
        }
    }
}
