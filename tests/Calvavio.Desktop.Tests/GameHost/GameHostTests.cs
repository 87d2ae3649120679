using System.Collections.Concurrent;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcCoreWebClient;
using Calvavio.ErcGameHost;
using Calvavio.ErcControl;
using Calvavio.ErcDesigner.Services.Cloud;
using Calvavio.ErcGameHost.CoreConnection;
using Calvavio.ErcGameHost.Models;
using Calvavio.ErcGameHost.Services;
using Calvavio.ErcPrimitives.Types;
using Calvavio.Tests.CoreServer;

namespace Calvavio.Desktop.Tests.GameHost;

/// <summary>
/// The Game Host's services against the real core on loopback. RoomManager and the services are
/// process-wide singletons, so one test walks the game master's path.
/// </summary>
public class GameHostTests
{
    // As in the program, one thread (the UI thread there) runs the walk and every core message RoomManager posts, in order.
    [Fact]
    public void TheGameHostLoadsTheRunningConfigurationAndRunsTheGame() => OneThread.Run(WalkAsync);

    private static async Task WalkAsync()
    {
        await using var core = await CoreServerHost.StartAsync();
        // The device that holds the microphone input, on the hub as the boxes' web side is.
        await using var device = await core.ConnectAsync();
        await device.Invoke(ErcCoreHubFunctionNames.RegisterExternalService, "Audio1");
        await core.Api.ApplyDefaultConfigAsync(new DtoConfiguration
        {
            ResourceConfiguration = CoreServerHost.Xml(new ResourceConfiguration
            {
                RoomName = "Game room",
                Devices = [new CfgDevice { Id = "Audio1", Type = DeviceType.WebPlayer, Nodes = [new CfgDeviceNode { Name = "Amp" }],
                    Channels = [new CfgDeviceChannel { Id = 1, Address = 1, ExternalObjectName = "Microphone", ResourceType = ResourceType.SmartObject }] }],
                ExternalObjects = [new CfgExternalObject { Id = "Mic", DeviceId = "Audio1", ChannelId = 1, ObjectType = SmartObjectType.AudioInput }]
            }),
            LogicConfiguration = CoreServerHost.Xml(new LogicConfiguration
            {
                Languages = ["Dutch", "English"],
                HintDuration = TimeSpan.FromSeconds(3),
                Hints = [new CfgHint { Id = "H1", Name = "Look up", TextList = ["Look up"] }],
                // The run begins at RoomStart; GameStart, after it, starts the escape clock.
                LogicComponents = [new CfgLogicComponent { Id = "RoomStart", PresentationType = PresentationType.System },
                    new CfgLogicComponent { Id = "GameStart", PresentationType = PresentationType.System, Dependencies = [new CfgDependency { ReferenceId = "RoomStart" }] },
                    new CfgLogicComponent { Id = "HallLight", PresentationType = PresentationType.Light },
                    new CfgLogicComponent { Id = "Search", PresentationType = PresentationType.System, SolvedDelay = TimeSpan.FromMinutes(1), Dependencies = [new CfgDependency { ReferenceId = "GameStart" }] }],
                QuickControls = [new CfgQuickControl { Id = "Q1", Name = "Hall light on",
                    Trigger = new() { TriggerType = QuickControlTriggerType.KeyboardShortcut, Key = "F5", Modifiers = QuickControlKeyModifiers.Control },
                    Command = new() { TargetId = "HallLight", Function = QuickControlFunction.On } }],
                MicrophoneAudioInputId = "Mic",
                MicrophoneDestinations = [new CfgMicrophoneDestination { Id = "Hall", AudioPlayerChannel = "Speaker" }]
            })
        });

        // Created before the core connects, as MainWindow does, so core messages are posted to this thread.
        var room = RoomManager.Instance;
        Assert.True(await ConnectionService.Instance.ConnectAsync(core.BaseUrl));
        // The licence dialog's Cloud state asks the Game Host's core (CloudConnectionState's request; its WPF
        // timer can't load here): connected, Cloud configured and not linked, so it reads "not linked" and offers Link.
        Assert.True(ErcDesigner.CoreConnection.LicenseClientContext.Instance.Connected);
        var cloud = await new CloudLoginService().GetStatusAsync();
        Assert.True(cloud!.IsConfigured);
        Assert.False(cloud.IsLinked || cloud.IsLoggedIn);
        // Its "Open Calvavio Cloud" opens the portal of the Game Host's settings (set here: the tests' appsettings.json is the core's).
        RoomManager.Settings["CloudPortalUrl"] = "http://127.0.0.1:5080";
        Assert.Equal("http://127.0.0.1:5080", ErcDesigner.CoreConnection.LicenseClientContext.Instance.CloudPortalUrl);
        // The configuration's keyboard shortcuts go to the window's key handler (MainWindow).
        LogicConfiguration? shortcuts = null;
        room.ShortcutsChanged += configuration => shortcuts = configuration;
        // The room is started elsewhere (the Designer's Live): the Game Host loads it once the core is Active.
        await core.Api.LoadAndStartSavedConfigurationAsync();
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(room.Configuration != null), "the configuration of the started room");
        Assert.Equal(TimeSpan.FromSeconds(3), room.HintDuration);
        Assert.Equal("H1", Assert.Single(room.Model.AllHints).Id);
        Assert.Equal("Game room", room.Model.RoomName);
        // The device strip: the device with its node (not yet connected).
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(room.Model.DeviceList.Any(d => d.Id == "Audio1" && d.NodeList.Any(n => n.Name == "Amp" && n.ConnectionState == DeviceConnectionState.Disconnected))), "the device's node");
        // A task tile (made here, as the tiles' WPF views can't load) for a task active for a minute after GameStart.
        var tile = new TaskModel(PresentationType.System) { Id = "Search" };
        room.Model.InteractiveTaskList.Add(tile);

        // "Close operator panel" (MainWindow) clears the alert (which nothing in the code raises) in the core.
        DataPointManager.Instance.SetDataPointValue(BuiltInObjectIds.GameHostAlertText, "Door jammed");
        await ConnectionService.Instance.ConnectionHubConnector!.InvokeCommand("GameHostAlert", CommandType.CloseGameHostOperatorPanel, null);
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(DataPointManager.Instance.GetDataPoint(BuiltInObjectIds.GameHostAlertText)?.Value is ""), "the cleared alert");

        // Ctrl+F5 of the configuration: the key handler forwards a task quick control over the hub
        // (QuickControlShortcutService.TryHandle; its WPF key table can't load here), and the core's logics run it.
        var shortcut = Assert.Single(shortcuts!.QuickControls);
        Assert.Equal(("F5", QuickControlKeyModifiers.Control), (shortcut.Trigger.Key, shortcut.Trigger.Modifiers));
        await ConnectionService.Instance.ConnectionHubConnector!.InvokeQuickControlAsync(shortcut.Id);
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(device.LogMessages.Any(m => m.Subject == "Quick Control" && m.Message.StartsWith("Execute: Hall light on"))), "the quick control run by the core");

        await GameService.Instance.StartGameAsync();
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(GameService.Instance.GameIsRunning), "the running game in GameInfoModel");
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(tile.TaskState == TaskState.Active && tile.CurrentDuration >= TimeSpan.FromSeconds(2)), "the task's time since its activation");

        await GameService.AddTimeAsync();
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(room.GameInfo.GameCorrectionTime == TimeSpan.FromMinutes(1)), "the added minute");

        // The pause button: the core pauses only a running escape clock, and resumes it.
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(room.GameInfo.TimeRunning), "the escape clock started by GameStart");
        await GameService.PauseGameTimeAsync();
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(room.GameInfo.IsPaused && !room.GameInfo.TimeRunning), "the paused game");
        await GameService.ResumeGameTimeAsync();
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(!room.GameInfo.IsPaused && room.GameInfo.TimeRunning), "the resumed game");

        await GameService.Instance.ResetGameAsync();
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(GameService.Instance.GameIsStopped), "the reset game");

        // A custom hint goes to the core and shows in the operator window until HintDuration ends.
        HintService.Instance.ShowCustomHint("Try the red box");
        Assert.True(room.Model.HintPanelViewModel.ActualHintVisible);
        Assert.Equal("Try the red box", HintService.Instance.LastHint!.GetLanguageBasedText());
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(!room.Model.HintPanelViewModel.ActualHintVisible), "the hint hidden after its duration");

        // The microphone route chosen in the Game Host opens the device's input on its channel, and closes.
        var microphone = MicrophoneService.Instance;
        Assert.Equal("Hall", Assert.Single(microphone.Available).Id);
        await microphone.SendAsync("Hall", true);
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(microphone.ActiveDestinationId == "Hall"), "the open route in game info");
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(device.Requests.Any(r => r.Command is { CommandType: nameof(CommandType.SimpleAudioOpenChannel), ControlName: "Microphone" } c
            && c.Attributes["AudioPlayerChannel"] == "Speaker")), "the open channel at the device");
        await microphone.SendAsync(null, false);
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(microphone.ActiveDestinationId == null), "the closed route in game info");
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(device.Requests.Any(r => r.Command?.CommandType == nameof(CommandType.SimpleAudioCloseChannel))), "the closed channel at the device");

        await room.StopConfigurationAsync();
        Assert.Null(room.Configuration);
        Assert.Null(shortcuts);
        Assert.Equal(ErcMode.DesignerOrNone, (await core.Api.GetStatusAsync()).ErcMode);
        await room.StopAsync();
    }

    // RoomManager keeps the context it was created on, so every Game Host walk runs on this one.
    internal sealed class OneThread : SynchronizationContext
    {
        private static readonly OneThread Shared = new();
        private readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> _queue = [];

        public override void Post(SendOrPostCallback d, object? state) => _queue.Add((d, state));

        public static void Run(Func<Task> body)
        {
            var context = Shared;
            SetSynchronizationContext(context);
            try
            {
                var task = body();
                while (!task.IsCompleted)
                    if (context._queue.TryTake(out var item, 100))
                        item.Callback(item.State);
                task.GetAwaiter().GetResult();
            }
            finally
            {
                SetSynchronizationContext(null);
            }
        }
    }
}
