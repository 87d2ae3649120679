/*
 * Checks that quick controls whose command is a Game Host control change the running Game Host.
 * The walk starts an in-process core and connects a hub client as the audio device. It applies a
 * configuration with two languages, two hints, one microphone destination and four such controls,
 * then connects the Game Host and starts the saved configuration through the core's API. Each
 * control is invoked over the Game Host's hub connector, and the walk polls RoomManager's game
 * info, HintService or MicrophoneService for its effect. The steps build on each other: the
 * language steps count from Dutch, and the microphone steps wait for a Ready room.
 */
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcCoreWebClient;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcPrimitives.Types;
using Calvavio.ErcGameHost;
using Calvavio.ErcGameHost.CoreConnection;
using Calvavio.ErcGameHost.Services;
using Calvavio.Tests.CoreServer;

namespace Calvavio.Desktop.Tests.GameHost;

/// <summary>
/// Quick controls with a Game Host command, invoked at the core, which hands them back to the Game
/// Hosts (NotifyGameHostQuickControl), run in the Game Host (GameHostControlService).
/// </summary>
[Collection("CoreServer")]
public class GameHostQuickControlTests
{
    /// <summary>
    /// OneThread.Run pumps the callbacks posted to its context on the test thread until WalkAsync's
    /// task completes, so the walk and RoomManager's messages run in order.
    /// </summary>
    [Fact]
    public void QuickControlsSelectTheNextLanguageShowASpecificHintAndRouteTheMicrophone() => GameHostTests.OneThread.Run(WalkAsync);

    /// <summary>
    /// Name is set to the id as well, and HintId and MicrophoneDestinationId stay null unless
    /// given; for example, Control("Hint", ShowSpecificHint, "H2") yields a GameHost command with
    /// HintId "H2".
    /// </summary>
    private static CfgQuickControl Control(string id, GameHostControl control, string? hintId = null, string? destinationId = null) =>
        new() { Id = id, Name = id, Command = new() { CommandType = QuickControlCommandType.GameHost, GameHostControl = control, HintId = hintId, MicrophoneDestinationId = destinationId } };

    private static async Task WalkAsync()
    {
        // Disposal at the end of the walk comes after the room's stop calls, so the room stops
        // while the core is still up.
        await using var core = await CoreServerHost.StartAsync();
        // The microphone's device, on the hub, as in GameHostTests.
        await using var device = await core.ConnectAsync();
        // The name registered is the device Id "Audio1" of the resource configuration below, which
        // holds the Mic input.
        await device.Invoke(ErcCoreHubFunctionNames.RegisterExternalService, "Audio1");
        // Languages are ordered, and the started room begins in the first one, Dutch. Hint H2 is
        // second, so the hint step shows the named hint rather than the first. Route's
        // destination, Hall, is the only entry of MicrophoneDestinations.
        await core.Api.ApplyDefaultConfigAsync(new DtoConfiguration
        {
            ResourceConfiguration = CoreServerHost.Xml(new ResourceConfiguration
            {
                RoomName = "Quick room",
                Devices = [new CfgDevice { Id = "Audio1", Type = DeviceType.WebPlayer,
                    Channels = [new CfgDeviceChannel { Id = 1, Address = 1, ExternalObjectName = "Microphone", ResourceType = ResourceType.SmartObject }] }],
                ExternalObjects = [new CfgExternalObject { Id = "Mic", DeviceId = "Audio1", ChannelId = 1, ObjectType = SmartObjectType.AudioInput }]
            }),
            LogicConfiguration = CoreServerHost.Xml(new LogicConfiguration
            {
                Languages = ["Dutch", "English"],
                Hints = [new CfgHint { Id = "H1", Name = "Look up", TextList = ["Look up"] }, new CfgHint { Id = "H2", Name = "Look down", TextList = ["Look down"] }],
                LogicComponents = [new CfgLogicComponent { Id = "RoomStart", PresentationType = PresentationType.System }],
                QuickControls = [Control("Language", GameHostControl.SelectNextLanguage), Control("Hint", GameHostControl.ShowSpecificHint, "H2"),
                    Control("Route", GameHostControl.MicrophoneRouteToDestination, destinationId: "Hall"), Control("Stop", GameHostControl.StopMicrophoneToSelectedPaInterface)],
                MicrophoneAudioInputId = "Mic",
                MicrophoneDestinations = [new CfgMicrophoneDestination { Id = "Hall", AudioPlayerChannel = "Speaker" }]
            })
        });
        // Taken before ConnectAsync so that the singleton is created on the OneThread context.
        var room = RoomManager.Instance;
        Assert.True(await ConnectionService.Instance.ConnectAsync(core.BaseUrl));
        // The room is started at the core; the Game Host only follows it.
        await core.Api.LoadAndStartSavedConfigurationAsync();
        // Both parts are needed: a loaded configuration alone could still report no language, and
        // the language steps below count from Dutch.
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(room.Configuration != null && room.GameInfo.Language == "Dutch"), "the started room in its first language");
        // The null-forgiving operator relies on the successful ConnectAsync asserted above.
        var connector = ConnectionService.Instance.ConnectionHubConnector!;

        // The next language, and after the last one the first again.
        await connector.InvokeQuickControlAsync("Language");
        // Dutch is index 0 of the two languages, so one step gives English, index 1.
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(room.GameInfo.Language == "English"), "the next language");
        // English is the last language, so this step wraps to index 0.
        await connector.InvokeQuickControlAsync("Language");
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(room.GameInfo.Language == "Dutch"), "the first language again");

        // The hint the control names, not the first or the last shown.
        await connector.InvokeQuickControlAsync("Hint");
        // LastHint is null until a hint is shown, and the null-conditional keeps the condition
        // false instead of throwing.
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(HintService.Instance.LastHint?.Id == "H2"), "the named hint shown");
        // Asserted without waiting: once LastHint is H2, the panel must already be showing it.
        Assert.True(room.Model.HintPanelViewModel.ActualHintVisible);

        // The microphone routed to the control's destination (MicrophoneService), and stopped
        // (once the room is Ready: a change of the game state closes the microphone).
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(room.GameInfo.GameState == GameState.Ready), "the ready room");
        // The destination comes from the control's MicrophoneDestinationId, Hall, not from a
        // choice in the Game Host.
        await connector.InvokeQuickControlAsync("Route");
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(MicrophoneService.Instance.ActiveDestinationId == "Hall"), "the routed microphone");
        // Stop carries no destination, and a null ActiveDestinationId shows the route closed.
        await connector.InvokeQuickControlAsync("Stop");
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(MicrophoneService.Instance.ActiveDestinationId == null), "the stopped microphone");

        // The configuration is stopped before the room itself.
        await room.StopConfigurationAsync();
        await room.StopAsync();
    }
}
