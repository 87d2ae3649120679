using Calvavio.DeviceStandIns;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcCoreWebClient;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcPrimitives.Types;
using Calvavio.Tests.CoreServer;

namespace Calvavio.Desktop.Tests.Designer;

/// <summary>
/// A DMX scene as the Designer saves it, played by the core on a DMX box through a PlayDmxScene effect
/// and a light hint. The scene light holds what DmxSceneLightModel.SetSceneValue writes from its
/// StaticLight editor for an RGB light set to a colour at 100 % (CommandModel needs WPF), saved through
/// DmxSceneModel.ToConfig as RoomDirector.SaveRoomIntoConfig saves it; the light sits on a DMX device
/// as DmxSceneLightModel.IsSceneLight offers it. The effect is the row's command as CommandModel stores
/// it for a DMX scene controller (PlayScene, Scene, Duration), the hint what HintViewModel.SaveRoom
/// writes from the Designer's HintModel and the Game Host's HintService sends.
/// </summary>
[Collection("CoreServer")]
public class DesignerDmxScenesTests
{
    [Fact]
    public async Task ASceneLightsColourReachesTheDmxChannelsOnTheEffectAndOnTheHint()
    {
        var sceneId = Guid.NewGuid();
        var scene = new DmxSceneModel(new CfgDmxScene { Id = sceneId, Name = "Alarm", Lights = [new CfgDmxSceneLight
        {
            ObjectId = "Par", HasSceneValue = true, UsePercentage = true, Intensity = 1, Temperature = .5, Color = "#FF8000", PatternSpeedFactor = 1,
        }] }).ToConfig();
        var lightHint = new HintModel("Alarm hint", null) { Type = HintType.Light };
        lightHint.SetScene("Scenes", sceneId);
        var savedHint = new CfgHint { Id = lightHint.Id, Type = lightHint.Type, LightScenes = lightHint.GetLightScenes() };
        var row = CommandInfoHelper.CommandInfoList[CommandType.PlayDmxScene];
        Assert.Contains(SmartObjectType.DmxSceneController, row.ExternalObjectTypes);
        CfgAttribute Attribute(string name, object value) => new() { Name = name, Value = value.ToStringAndType(out var type), DataType = type };

        using var box = new ErcBoxStandIn("DMX1", (byte)DeviceType.CalvavioDmxBox);
        await using var core = await CoreServerHost.StartAsync(new() { ["BoxSettings:Port"] = box.Port.ToString() });
        await using var hub = await core.ConnectAsync();
        await core.Api.SetResourceConfigAsync(CoreServerHost.Xml(new ResourceConfiguration
        {
            Devices = [new CfgDevice
            {
                Id = "Box", Type = DeviceType.CalvavioDmxBox, HardwareId = "DMX1",
                Fixtures = [new CfgDmxFixture { Name = "Fx", DmxChannel = 1, Channels = [new CfgDmxChannelDefinition { Name = "L", LightType = LightType.Rgb }] }],
                Channels = [new CfgDeviceChannel { Id = 1, GroupName = "Fx", ExternalObjectName = "L", ResourceType = ResourceType.Light, LightType = LightType.Rgb }],
            }],
            Lights = [new CfgLight { Id = "Par", LightType = LightType.Rgb, DeviceId = "Box", ChannelId = 1 }],
            ExternalObjects = [new CfgExternalObject { Id = "Scenes", ObjectType = SmartObjectType.DmxSceneController }],
            DmxScenes = [scene],
        }));
        await core.Api.StartModulesAsync();
        var show = new CfgLogicComponent { Id = "Show", Title = "Show", PresentationType = PresentationType.Operation, Events = [new CfgEvent
        {
            EventType = EventType.Launch,
            Commands = [new CfgCommand { ObjectId = "Scenes", CommandType = CommandType.PlayScene, Attributes = [Attribute("Scene", sceneId.ToString()), Attribute("Duration", TimeSpan.Zero)] }],
        }] };
        await core.Api.SetLogicConfigAsync(CoreServerHost.Xml(new LogicConfiguration
        {
            Languages = ["English"], HintDuration = TimeSpan.FromSeconds(2), Hints = [savedHint], LogicComponents = [show],
        }));
        await core.Api.StartLogicsAsync();
        bool Orange() => box.LastDmxFrame is { } frame && frame[0] == 255 && frame[1] == 128 && frame[2] == 0;
        bool Dark() => box.LastDmxFrame is { } frame && frame[0] == 0 && frame[1] == 0 && frame[2] == 0;

        await core.Api.ShowHintAsync(new DtoHint { Text = "", LightScenes = savedHint.LightScenes });
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(Orange()), "the hint's scene colour");
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(Dark()), "the hint's scene released");
        await hub.Invoke(ErcCoreHubFunctionNames.EnqueueAction, "VisualTaskManager", nameof(ActionType.Launch), new[] { DtoTypedAttribute.FromValue("TaskId", "Show") });
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(Orange()), "the effect's scene colour");
    }
}
