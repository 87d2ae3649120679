/*
 * Runs a room like the Designer's against the real core and checks the Game Host's task tiles and
 * microphone list. Each test goes through WalkAsync, which applies the configuration, connects the
 * Game Host, starts the room and waits until it is Ready, then hands RoomManager to the test's
 * body and stops everything afterwards. Safe sits in group A and runs after RoomStart. Chest sits
 * in group B and waits for Safe. Show, an operation, and Bell, a trigger, each switch on one
 * switch task, and there are three microphone destinations: one general and one per group. Both
 * tests run on GameHostTests.OneThread, so RoomManager's posted messages are handled on the test
 * thread.
 */
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcCoreWebClient;
using Calvavio.ErcGameHost;
using Calvavio.ErcGameHost.CoreConnection;
using Calvavio.ErcGameHost.Models;
using Calvavio.ErcGameHost.Services;
using Calvavio.Tests.CoreServer;

namespace Calvavio.Desktop.Tests.GameHost;

/// <summary>
/// A room as the Designer saves it (tasks in room groups, operations, switches), run by the real
/// core and shown in the Game Host's task tiles (RoomManager) and microphone list.
/// </summary>
[Collection("CoreServer")]
public class GameHostTileTests
{
    /// <summary>
    /// The body runs between games, on the Ready room WalkAsync leaves.
    /// </summary>
    [Fact]
    public void OperationAndTriggerTileButtonsRunTheirSequences() => GameHostTests.OneThread.Run(() => WalkAsync(async room =>
    {
        // Between runs, with progress override on, an operation tile offers its test and a trigger tile its start.
        VisualTasksService.Instance.ToggleProgressOverride();
        // VisualTasksService is a process-wide instance, so the override must be turned back off
        // for later walks.
        try
        {
            // Each tuple gives a tile, the button it should offer and the switch its sequence
            // turns on. Show's Test runs its LockOpened event, which switches Fan on. Bell's Start
            // runs its Launch event, which switches Lamp on.
            foreach (var (id, function, switched) in new[] { ("Show", TaskModel.FunctionAvailabilityType.Test, "Fan"), ("Bell", TaskModel.FunctionAvailabilityType.Start, "Lamp") })
            {
                // Single throws if the tile is missing or duplicated, so the list must hold
                // exactly one task per id.
                var tile = room.Model.InteractiveTaskList.Single(task => task.Id == id);
                Assert.Equal(function, tile.FunctionAvailability);
                // The tile's own offered function is passed, so the assertion above decides which
                // sequence runs.
                await VisualTasksService.Instance.ExecuteFunctionAsync(tile, tile.FunctionAvailability);
                // The switch tile is looked up anew on each poll.
                await CoreServerHost.WaitUntilAsync(() => Task.FromResult(room.Model.InteractiveTaskList.Single(task => task.Id == switched).IsOn), $"{switched} switched on by {id}'s sequence");
            }
        }
        finally
        {
            // The second toggle, in finally, turns the override off even when an assertion failed.
            VisualTasksService.Instance.ToggleProgressOverride();
        }
    }));

    [Fact]
    public void ARunningTaskOfAGroupOffersItsMicrophoneDestination() => GameHostTests.OneThread.Run(() => WalkAsync(async room =>
    {
        // Before the game starts no grouped task runs, so only General, which has no GroupId, is
        // offered.
        Assert.Equal(["General"], MicrophoneService.Instance.Available.Select(destination => destination.Id));
        // Safe (group A) runs after RoomStart; Chest (group B) waits for Safe.
        await GameService.Instance.StartGameAsync();
        // Safe has ManualCompletion, so it does not complete on its own, and Chest, which depends
        // on it, does not start; CellarB stays out of the list.
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(room.Model.InteractiveTaskList.Single(task => task.Id == "Safe").TaskState == TaskState.Active), "the running task of group A");
        // SequenceEqual also checks order: the running group's destination, HallA, comes before
        // General.
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(MicrophoneService.Instance.Available.Select(destination => destination.Id).SequenceEqual(["HallA", "General"])), "group A's destination offered");
        // The game is reset before WalkAsync stops the configuration.
        await GameService.Instance.ResetGameAsync();
    }));

    /// <summary>
    /// A missing group or predecessor leaves Group null and Dependencies empty, and a missing
    /// effect gives no events; Title repeats the id.
    /// </summary>
    private static CfgLogicComponent Component(string id, PresentationType type, string? group = null, string? after = null, CfgEvent? effect = null) => new()
    {
        Id = id, Title = id, PresentationType = type, Group = group,
        Dependencies = after == null ? [] : [new CfgDependency { ReferenceId = after }],
        Events = effect == null ? [] : [effect]
    };

    /// <summary>
    /// Builds one event of the given type holding a single SwitchOnOperation aimed at the switch;
    /// for example, (Launch, "Lamp") is Bell's effect.
    /// </summary>
    private static CfgEvent SwitchOn(EventType eventType, string switchId) =>
        new() { EventType = eventType, Commands = [new CfgCommand { ObjectId = switchId, CommandType = CommandType.SwitchOnOperation }] };

    /// <summary>
    /// WalkAsync owns the core's and room's lifetimes; body runs only on a started, Ready room and
    /// must leave it stoppable.
    /// </summary>
    private static async Task WalkAsync(Func<RoomManager, Task> body)
    {
        await using var core = await CoreServerHost.StartAsync();
        // Built apart from the list so that ManualCompletion can be set on it.
        var safe = Component("Safe", PresentationType.Puzzle, "A", "RoomStart");
        safe.ManualCompletion = true;
        // The resource configuration only names the room; the tasks, groups and destinations are
        // all logic configuration.
        await core.Api.ApplyDefaultConfigAsync(new DtoConfiguration
        {
            ResourceConfiguration = CoreServerHost.Xml(new ResourceConfiguration { RoomName = "Tile room" }),
            LogicConfiguration = CoreServerHost.Xml(new LogicConfiguration
            {
                // The Designer's operations keep their effects under LockOpened; a trigger's are its Launch.
                LogicComponents = [Component("RoomStart", PresentationType.System), safe, Component("Chest", PresentationType.Puzzle, "B", "Safe"),
                    Component("Show", PresentationType.Operation, effect: SwitchOn(EventType.LockOpened, "Fan")),
                    Component("Bell", PresentationType.Trigger, effect: SwitchOn(EventType.Launch, "Lamp")),
                    Component("Fan", PresentationType.Switch), Component("Lamp", PresentationType.Switch)],
                PresentationGroups = [new CfgRoomGroup { Id = "A", Name = "Hall" }, new CfgRoomGroup { Id = "B", Name = "Cellar" }],
                MicrophoneAudioInputId = "Mic",
                MicrophoneDestinations = [new CfgMicrophoneDestination { Id = "General", AudioPlayerChannel = "All" },
                    new CfgMicrophoneDestination { Id = "HallA", GroupId = "A", AudioPlayerChannel = "Hall" },
                    new CfgMicrophoneDestination { Id = "CellarB", GroupId = "B", AudioPlayerChannel = "Cellar" }]
            })
        });
        // Taken before connecting so that the singleton is created on the OneThread context.
        var room = RoomManager.Instance;
        Assert.True(await ConnectionService.Instance.ConnectAsync(core.BaseUrl));
        await core.Api.LoadAndStartSavedConfigurationAsync();
        // Ready is awaited so that both bodies start from the same between-games state.
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(room.Configuration != null && room.GameInfo.GameState == GameState.Ready), "the started room, ready");
        await body(room);
        // The configuration is stopped before the room; the core is disposed after both.
        await room.StopConfigurationAsync();
        await room.StopAsync();
    }
}
