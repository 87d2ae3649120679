using Calvavio.DeviceStandIns;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcControl;
using Calvavio.ErcCoreWebClient;
using Calvavio.ErcPrimitives.Types;
using Calvavio.ErcGameHost;
using Calvavio.ErcGameHost.CoreConnection;
using Calvavio.ErcGameHost.Models;
using Calvavio.ErcGameHost.Services;
using Calvavio.Tests.CoreServer;

namespace Calvavio.Desktop.Tests.GameHost;

/// <summary>
/// The emergency switches the core makes from the room's settings (EmergencyControlCatalog) as the
/// Game Host's tiles, switched by their buttons, and a start while one is on.
/// </summary>
[Collection("CoreServer")]
public class GameHostEmergencyTests
{
    /// <summary>
    /// The walk runs through GameHostTests.OneThread.Run rather than directly on the test's thread.
    /// </summary>
    [Fact]
    public void EmergencySwitchTilesShowAsSetSwitchTheLightsAndAStartConfirmsThem() => GameHostTests.OneThread.Run(WalkAsync);

    private static async Task WalkAsync()
    {
        using var box = new ErcBoxStandIn("IO01", (byte)DeviceType.CustomIoBox);
        await using var core = await CoreServerHost.StartAsync(new() { ["BoxSettings:Port"] = box.Port.ToString() });
        // Emergency lights are shown only while stopped and the audio mute override only while
        // running, which the two visibility checks below rely on.
        await core.Api.ApplyDefaultConfigAsync(new DtoConfiguration
        {
            ResourceConfiguration = CoreServerHost.Xml(new ResourceConfiguration
            {
                RoomName = "Emergency room",
                Devices = [new CfgDevice { Id = "Box1", Type = DeviceType.CustomIoBox, HardwareId = "IO01",
                    Channels = [new CfgDeviceChannel { Id = 1, Address = 1, ResourceType = ResourceType.Output },
                        new CfgDeviceChannel { Id = 2, Address = 2, ResourceType = ResourceType.Output }] }],
                Outputs = [new CfgInputOutput { Id = "Light1", DeviceId = "Box1", ChannelId = 1 }, new CfgInputOutput { Id = "Light2", DeviceId = "Box1", ChannelId = 2 }]
            }),
            LogicConfiguration = CoreServerHost.Xml(new LogicConfiguration
            {
                LogicComponents = [new CfgLogicComponent { Id = "RoomStart", PresentationType = PresentationType.System }],
                EmergencyOutputs = new()
                {
                    Lights = ["Light1", "Light2"],
                    LightSwitchVisibility = new() { CustomTitle = "Emergency lights", ShowInGameHostWhenStopped = true },
                    AudioMuteOverrideVisibility = new() { ShowInGameHostWhenRunning = true }
                }
            })
        });
        var room = RoomManager.Instance;
        // The Game Host connects before the core loads and starts the configuration.
        Assert.True(await ConnectionService.Instance.ConnectAsync(core.BaseUrl));
        await core.Api.LoadAndStartSavedConfigurationAsync();
        // Waits until the Game Host holds the configuration and the game is Ready.
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(room.Configuration != null && room.GameInfo.GameState == GameState.Ready), "the started room, ready");

        // The catalog's switches are tiles, shown as their visibility says, and their states arrive.
        var lights = Assert.Single(room.Model.InteractiveTaskList, task => task.Id == EmergencyControlCatalog.EmergencyLights);
        var mute = Assert.Single(room.Model.InteractiveTaskList, task => task.Id == EmergencyControlCatalog.AudioMuteOverride);
        // Stopped: the lights tile shows its custom title and is visible, and the mute tile is
        // hidden.
        Assert.Equal(("Emergency lights", true, false), (lights.Title, lights.IsVisible, mute.IsVisible));
        // The tile's state comes from the core, so this waits until the lights switch reports
        // Active.
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(lights.TaskState == TaskState.Active), "the switch's state from the core");

        // Its On and Off switch both emergency light outputs.
        await VisualTasksService.Instance.ExecuteFunctionAsync(lights, TaskModel.FunctionAvailabilityType.On);
        // On sets both outputs to 1 in the core's data points.
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(lights.IsOn && Outputs(1)), "the emergency lights on");
        // Once the lights are on, the tile offers Off.
        Assert.Equal(TaskModel.FunctionAvailabilityType.Off, lights.FunctionAvailability);
        await VisualTasksService.Instance.ExecuteFunctionAsync(lights, TaskModel.FunctionAvailabilityType.Off);
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(!lights.IsOn && Outputs(0)), "the emergency lights off");
        // The lights are switched on again so the start below finds an active override.
        await VisualTasksService.Instance.ExecuteFunctionAsync(lights, TaskModel.FunctionAvailabilityType.On);
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(lights.IsOn && Outputs(1)), "the emergency lights on again");

        // A start while the lights are on asks the operator; not confirmed, the core refuses it.
        DtoActiveStartOverride[]? asked = null;
        try
        {
            // The hook records what the operator is asked and declines.
            GameService.Instance.ConfirmStartOverrides = overrides => { asked = overrides; return false; };
            await GameService.Instance.StartGameAsync();
            Assert.NotNull(asked);
            // The request lists one override: the emergency lights' id, its custom title and
            // false.
            Assert.Equal(new DtoActiveStartOverride(EmergencyControlCatalog.EmergencyLights, "Emergency lights", false), Assert.Single(asked));
            // The start was refused, so the game stays Ready.
            Assert.Equal(GameState.Ready, room.GameInfo.GameState);

            // Confirmed, the game starts and the lights go off; the tiles follow the running game's visibility.
            GameService.Instance.ConfirmStartOverrides = _ => true;
            await GameService.Instance.StartGameAsync();
            await CoreServerHost.WaitUntilAsync(() => Task.FromResult(GameService.Instance.GameIsRunning && !lights.IsOn && Outputs(0)), "the started game with the lights off");
            // Running: the lights tile is hidden and the mute tile is shown.
            Assert.Equal((false, true), (lights.IsVisible, mute.IsVisible));
        }
        finally
        {
            // Cleared even when an assertion fails, because GameService is shared.
            GameService.Instance.ConfirmStartOverrides = null;
        }

        // Reset the game, then stop the configuration, then stop the room.
        await GameService.Instance.ResetGameAsync();
        await room.StopConfigurationAsync();
        await room.StopAsync();
    }

    // Both outputs in the core (the Game Host's status entries are WPF models).
    private static bool Outputs(int value) =>
        new[] { "Light1", "Light2" }.All(id => Equals(DataPointManager.Instance.GetDataPoint(id)?.Value, value));
}
