/*
 * Exercises the logic engine through a LogicsHost: game control actions, task activation along
 * dependencies, task events, scripted operations, quick controls, emergency buttons, microphone
 * routing, the logic log and MQTT messages in a non-game project. Each test builds a
 * LogicConfiguration with the private helpers, usually with a ResourceConfiguration, then drives
 * it with actions, inputs and ticks. It checks game state, task state and the commands sent. In
 * these assertions, Tick lets waiting tasks become active, while inputs and actions show their
 * effect without a tick.
 */
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcControl.Dispatcher;
using Calvavio.ErcLogics;

namespace Calvavio.Tests.ErcLogics;

/// <summary>
/// Tests in this collection run one at a time; they share LogicMaster and ActionDispatcher through
/// static Instance members.
/// </summary>
[Collection("ErcLogics")]
public class LogicMasterTests
{
    /// <summary>
    /// Builds a task whose title equals its Id; each dependsOn Id becomes one dependency. For
    /// example, Task("GameStart", System, "RoomStart") gives GameStart the single parent RoomStart.
    /// </summary>
    private static CfgLogicComponent Task(string id, PresentationType type, params string[] dependsOn) => new()
    {
        Id = id, Title = id, PresentationType = type,
        Dependencies = [.. dependsOn.Select(parent => new CfgDependency { ReferenceId = parent })],
    };

    private static CfgLogicComponent Scripted(string id, PresentationType type, string script)
    {
        // Same as Task with no parents, but marked to run the given script.
        var task = Task(id, type);
        task.UseCustomScript = true;
        task.Script = script;
        return task;
    }

    /// <summary>
    /// For example, Equal("Code", "1") describes input Code reporting 1; the value is compared as
    /// text.
    /// </summary>
    private static CfgCondition Equal(string objectId, string value) =>
        new() { ObjectId = objectId, Value = value, ConditionOperator = ConditionOperator.Equal };

    /// <summary>
    /// Resources carry only Ids. Outputs is the params list, so the outputs follow the input array.
    /// </summary>
    private static ResourceConfiguration Resources(string[] inputs, params string[] outputs) => new()
    {
        Inputs = [.. inputs.Select(id => new CfgInputOutput { Id = id })],
        Outputs = [.. outputs.Select(id => new CfgInputOutput { Id = id })],
    };

    /// <summary>
    /// RoomStart and GameStart form the base flow; tests that need more tasks append them after
    /// these two.
    /// </summary>
    private static LogicConfiguration GameFlow() => new()
    {
        LogicComponents = [Task("RoomStart", PresentationType.System), Task("GameStart", PresentationType.System, "RoomStart")],
    };

    [Fact]
    public void GameStartsPausesResumesGainsAMinuteAndResets()
    {
        using var host = new LogicsHost(GameFlow());
        // Before StartGame, one tick brings the game to Ready.
        host.Tick();
        Assert.Equal(GameState.Ready, host.Game.GameState);

        host.Action("GameController", ActionType.StartGame);
        Assert.Equal(GameState.Running, host.Game.GameState);
        host.Tick(); // GameStart follows RoomStart and starts the escape clock
        Assert.True(host.Game.TimeRunning);

        host.Action("GameController", ActionType.PauseTime);
        Assert.True(host.Game.IsPaused);
        Assert.False(host.Game.TimeRunning);
        host.Action("GameController", ActionType.ResumeTime);
        Assert.True(host.Game.TimeRunning);

        // The tick lets the added time show in RemainingTime. The check is only that it exceeds
        // the 60 minutes that a reset restores.
        host.Action("GameController", ActionType.IncreaseCorrectionTime);
        host.Tick();
        Assert.True(host.Game.RemainingTime > TimeSpan.FromMinutes(60));

        host.Action("GameController", ActionType.ResetGame);
        Assert.Equal(GameState.Stopped, host.Game.GameState);
        Assert.Equal(TimeSpan.FromMinutes(60), host.Game.RemainingTime);
        Assert.Equal(TaskState.Inactive, host.Task("GameStart").TaskState);
    }

    [Fact]
    public void TaskSolvedByAnInputRunsItsEffectAndOpensTheNextTask()
    {
        var first = Task("Safe", PresentationType.Puzzle, "GameStart");
        // Safe is solved once input Code reports 1.
        first.SolvedConditions = [Equal("Code", "1")];
        // The Designer names a task's completion sequence TaskEnded.
        first.Events = [new CfgEvent { EventType = EventType.TaskEnded, Commands = [new CfgCommand { ObjectId = "Lamp", CommandType = CommandType.On },
            new CfgCommand { ObjectId = "FanSwitch", CommandType = CommandType.SwitchOnOperation }] }];
        var second = Task("Chest", PresentationType.Puzzle, "Safe");
        second.SolvedConditions = [Equal("Key", "1")];
        // Conditional effects as the Designer writes them (OnCondition, numbered, with their conditions).
        second.Events = [new CfgEvent { EventType = EventType.OnCondition, ConditionId = "1", Conditions = [Equal("Code", "2")],
            Commands = [new CfgCommand { ObjectId = "Lamp", CommandType = CommandType.Off }] },
            new CfgEvent { EventType = EventType.OnCondition, ConditionId = "2", Conditions = [Equal("Code", "3")], Commands = [] }];
        var logic = GameFlow();
        logic.LogicComponents = [.. logic.LogicComponents, first, second, Task("FanSwitch", PresentationType.Switch), Task("LampSwitch", PresentationType.Switch)];
        // [^2] and [^1] count from the end, so FanSwitch gets output Fan and LampSwitch gets Lamp.
        logic.LogicComponents[^2].OutputId = "Fan";
        logic.LogicComponents[^1].OutputId = "Lamp";
        using var host = new LogicsHost(logic, Resources(["Code", "Key"], "Lamp", "Fan"));

        host.Action("GameController", ActionType.StartGame);
        host.Tick();
        Assert.Equal(TaskState.Active, host.Task("Safe").TaskState);
        Assert.Equal(TaskState.Inactive, host.Task("Chest").TaskState); // waits for its hard parent

        // Solving Safe needs no tick. It completes at once and runs its TaskEnded commands: Lamp
        // On directly, and Fan On through FanSwitch's SwitchOnOperation.
        host.Input("Code", 1);
        Assert.Equal(TaskState.Completed, host.Task("Safe").TaskState);
        Assert.True(host.Sent("Lamp", CommandType.On));
        Assert.True(host.Sent("Fan", CommandType.On)); // the effect switched the FanSwitch task on
        // Chest becomes Active only on the tick after its parent completes.
        host.Tick();
        Assert.Equal(TaskState.Active, host.Task("Chest").TaskState);

        host.Input("Lamp", 1); // the device reports the output back
        Assert.True(host.Task("LampSwitch").IsOn);
        // Code 2 meets Chest's condition "1", which sends Lamp Off. Condition "2" waits for Code 3
        // and has no commands.
        host.Input("Code", 2);
        Assert.True(host.Sent("Lamp", CommandType.Off));
    }

    [Fact]
    public void SolvedTaskCompletesItsSoftParentPastOneThatIsNoTask()
    {
        // Safe lists a task group and a task as parents. Intro lasts an hour, so it cannot end by
        // itself during the test.
        var safe = Task("Safe", PresentationType.Puzzle, "Hall", "Intro");
        safe.SolvedConditions = [Equal("Code", "1")];
        var intro = Task("Intro", PresentationType.Experience, "GameStart");
        intro.ExperienceDuration = TimeSpan.FromHours(1);
        var logic = GameFlow();
        logic.LogicComponents = [.. logic.LogicComponents, Task("Hall", PresentationType.TaskGroup), intro, safe];
        using var host = new LogicsHost(logic, Resources(["Code"]));

        host.Action("GameController", ActionType.StartGame);
        // Two ticks are used because Safe sits one level below Intro, which sits below GameStart.
        host.Tick();
        host.Tick();
        Assert.Equal(TaskState.Active, host.Task("Safe").TaskState);
        Assert.Equal(TaskState.Active, host.Task("Intro").TaskState);

        // Solving Safe completes its parent Intro, even though Hall, a task group, is listed first
        // among Safe's parents.
        host.Input("Code", 1);
        Assert.Equal(TaskState.Completed, host.Task("Intro").TaskState);
    }

    [Fact]
    public void StartingAnotherKindOfProjectStopsTheRunningGame()
    {
        using var host = new LogicsHost(GameFlow());
        host.Tick();
        // The dispatcher is stopped while the logics restart as an empty Mqtt project, then
        // started again so the StartGame below reaches the new project.
        ActionDispatcher.Instance.Stop();
        LogicMaster.Instance.StartLogics(new LogicConfiguration(), ProjectType.Mqtt);
        ActionDispatcher.Instance.Start();

        host.Action("GameController", ActionType.StartGame);
        Assert.NotEqual(GameState.Running, host.Game.GameState);
    }

    [Fact]
    public void ScriptTaskRunsItsOperation()
    {
        var logic = new LogicConfiguration
        {
            LogicComponents = [Scripted("Show", PresentationType.Operation, "function onActivate() { setActive('Lamp', 0); } function isFinished() { return false; }")],
        };
        using var host = new LogicsHost(logic, Resources([], "Lamp"));

        // The task to launch is passed as the named parameter "TaskId".
        host.Action("VisualTaskManager", ActionType.Launch, ("TaskId", "Show"));

        Assert.Equal(TaskState.Active, host.Task("Show").TaskState);
        // The script's setActive call becomes an ActiveState command on Lamp.
        Assert.True(host.Sent("Lamp", CommandType.ActiveState));
    }

    [Fact]
    public void QuickControlsRunByIdAndByHardwareCondition()
    {
        // Door is a Lock task that drives DoorMagnet.
        var door = Task("Door", PresentationType.Lock);
        door.OutputId = "DoorMagnet";
        var logic = new LogicConfiguration
        {
            LogicComponents = [door],
            QuickControls =
            [
                new CfgQuickControl { Id = "Q1", Name = "Open door", Command = new() { TargetId = "Door", Function = QuickControlFunction.Unlock } },
                new CfgQuickControl { Id = "Q2", Name = "Lock on key", Command = new() { TargetId = "Door", Function = QuickControlFunction.Lock },
                    Trigger = new() { TriggerType = QuickControlTriggerType.HardwareCondition, Conditions = [Equal("Key", "1")] } },
            ],
        };
        using var host = new LogicsHost(logic, Resources(["Key"], "DoorMagnet"));

        host.Action("QuickControlManager", ActionType.InvokeQuickControl, ("QuickControlId", "Q1"));
        // Unlocking the lock sends Off to its magnet; locking, further down, sends On.
        Assert.True(host.Sent("DoorMagnet", CommandType.Off));

        // A hardware condition runs its quick control when it turns true.
        host.Input("Key", 1);
        Assert.True(host.Sent("DoorMagnet", CommandType.On));
    }

    [Fact]
    public void QuickControlsSwitchASwitchAndLaunchAndCancelAnOperation()
    {
        var fan = Task("Fan", PresentationType.Switch);
        fan.OutputId = "FanOut";
        var logic = new LogicConfiguration
        {
            LogicComponents = [fan, Scripted("Show", PresentationType.Operation, "function onActivate() { } function isFinished() { return false; }")],
            QuickControls =
            [
                new CfgQuickControl { Id = "On", Command = new() { TargetId = "Fan", Function = QuickControlFunction.On } },
                new CfgQuickControl { Id = "Off", Command = new() { TargetId = "Fan", Function = QuickControlFunction.Off } },
                new CfgQuickControl { Id = "Launch", Command = new() { TargetId = "Show", Function = QuickControlFunction.LaunchOperation } },
                new CfgQuickControl { Id = "Cancel", Command = new() { TargetId = "Show", Function = QuickControlFunction.CancelOperation } },
            ],
        };
        using var host = new LogicsHost(logic, Resources([], "FanOut"));
        // A local helper that sends InvokeQuickControl with the given quick control Id.
        void Invoke(string id) => host.Action("QuickControlManager", ActionType.InvokeQuickControl, ("QuickControlId", id));

        Invoke("On");
        Invoke("Off");
        Assert.True(host.Sent("FanOut", CommandType.On));
        Assert.True(host.Sent("FanOut", CommandType.Off));
        Invoke("Launch");
        // Launch activates Show and Cancel returns it to Inactive. Because isFinished returns
        // false, the script cannot end the operation on its own in between.
        Assert.Equal(TaskState.Active, host.Task("Show").TaskState);
        Invoke("Cancel");
        Assert.Equal(TaskState.Inactive, host.Task("Show").TaskState);
    }

    [Fact]
    public void LatchingEmergencyButtonKeepsTheEmergencyLightsOnAfterRelease()
    {
        var logic = new LogicConfiguration
        {
            EmergencyOutputs = new CfgEmergencyOutputs { Lights = ["EmergencyLight"] },
            RoomEmergencyButtons = new CfgEmergencyButtons { InputIds = ["Panic"], EmergencyLights = EmergencySwitchAction.TurnOnUntilCleared, AlarmMessage = "Panic button" },
        };
        using var host = new LogicsHost(logic, Resources(["Panic"], "EmergencyLight"));

        // Pressing Panic sends exactly one OutputOnOff with Value 1 and records both the alarm
        // message and the pressed button.
        host.Input("Panic", 1);
        var on = Assert.Single(host.Commands, command => command.CommandType == CommandType.OutputOnOff);
        Assert.Equal(1, on.GetAttribute<int>("Value"));
        Assert.Equal(["Panic button"], host.Game.EmergencyMessages);
        Assert.Equal(["Panic"], host.Game.PressedEmergencyButtonIds);

        host.Input("Panic", 0);
        // With TurnOnUntilCleared, releasing the button adds no second OutputOnOff, so the light
        // is left on. The release is recorded in its own list.
        Assert.Single(host.Commands, command => command.CommandType == CommandType.OutputOnOff);
        Assert.Equal(["Panic"], host.Game.ReleasedEmergencyButtonIds);
    }

    [Fact]
    public void ActiveHintGroupReceivesTheOperatorMicrophone()
    {
        var hint = Scripted("Hint1", PresentationType.Hint, "function onActivate() { }");
        hint.Group = "Hall";
        var logic = new LogicConfiguration
        {
            LogicComponents = [hint],
            PresentationGroups = [new CfgRoomGroup { Id = "Hall", Name = "Hall" }],
            MicrophoneAudioInputId = "Mic",
            MicrophoneDestinations = [new CfgMicrophoneDestination { Id = "HallSpeaker", GroupId = "Hall", AudioPlayerChannel = "Speaker" }],
        };
        using var host = new LogicsHost(logic);

        // Launching the hint makes its group Hall Active with activation order 1, as the first
        // group activated.
        host.Action("VisualTaskManager", ActionType.Launch, ("TaskId", "Hint1"));
        var group = Assert.Single(host.Game.GroupStates, state => state.GroupId == "Hall");
        Assert.Equal(PresentationGroupState.Active, group.State);
        Assert.Equal(1, group.ActivationOrder);

        // Pressing the microphone picks the destination whose GroupId is the active group and
        // opens that destination's AudioPlayerChannel.
        LogicsHost.Run(() => GameController.SetMicrophone("Operator", "press1", null, true));
        Assert.Equal("HallSpeaker", host.Game.ActiveMicrophoneDestinationId);
        var open = Assert.Single(host.Commands, command => command.CommandType == CommandType.SimpleAudioOpenChannel);
        Assert.Equal("Speaker", open.GetAttribute<string>("AudioPlayerChannel"));

        // Releasing clears the destination and sends a close on the microphone input "Mic".
        LogicsHost.Run(() => GameController.SetMicrophone("Operator", "press1", null, false));
        Assert.Null(host.Game.ActiveMicrophoneDestinationId);
        Assert.True(host.Sent("Mic", CommandType.SimpleAudioCloseChannel));
    }

    [Fact]
    public async Task LogicLogIsWrittenAsJsonLinesAndReadBackPageByPage()
    {
        var root = Directory.CreateTempSubdirectory("erc-logic-log-").FullName;
        try
        {
            // Each host is disposed by its using statement before the store reads the file.
            using (var host = new LogicsHost(GameFlow(), logDirectory: root))
                host.Action("GameController", ActionType.StartGame);
            var store = new LogicLogFileStore(root);
            // The file listed here is read again after the second run, so the second run must
            // append to it rather than start a new file.
            var file = Assert.Single(await store.ListAsync(production: false, days: 7));
            var first = await store.ReadPageAsync(false, file.Id);
            Assert.Contains(first.Messages, message => message.Message == "Run started");

            using (var host = new LogicsHost(GameFlow(), logDirectory: root))
                host.Action("GameController", ActionType.ResetGame);
            // Reading from NextOffset returns only what the second run wrote. It opens with the
            // Start Game Logics line and holds the reset, but not the first run's "Run started".
            var next = await store.ReadPageAsync(false, file.Id, first.NextOffset);
            Assert.Equal(">>>>>>>>>>>>> Start Game Logics", next.Messages[0].Message);
            Assert.Contains(next.Messages, message => message.Message == ">>>>>>>>>>>>> Reset Game");
            Assert.DoesNotContain(next.Messages, message => message.Message == "Run started");
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void MqttMessageReachesItsTaskInANonGameProject()
    {
        var fan = Task("Fan", PresentationType.Switch);
        fan.OutputId = "FanRelay";
        // ProjectType.Mqtt makes this a non-game project, yet the MQTT message below still reaches
        // the switch task.
        using var host = new LogicsHost(new LogicConfiguration { LogicComponents = [fan] }, Resources([], "FanRelay"), ProjectType.Mqtt);

        // The task is named by taskName in the JSON payload; the topic ends in "on".
        host.Action("MqttMessageHandler", ActionType.MqttMessage,
            ("MqttTopic", "erc/cmd/switch/fan/on"), ("MqttPayload", "{\"taskName\":\"Fan\"}"));

        Assert.True(host.Sent("FanRelay", CommandType.On));
        Assert.True(host.Task("Fan").IsOn);
    }

    [Fact]
    public void AnMqttPulseTrainWithAFractionalValueIsRejected()
    {
        using var host = new LogicsHost(new LogicConfiguration(), Resources([], "Relay"), ProjectType.Mqtt);

        host.Action("MqttMessageHandler", ActionType.MqttMessage,
            ("MqttTopic", "erc/cmd/output/Relay/pulsetrain"), ("MqttPayload", "{\"value\":2.5}"));
        host.Action("MqttMessageHandler", ActionType.MqttMessage,
            ("MqttTopic", "erc/cmd/output/Relay/pulsetrain"), ("MqttPayload", "{\"value\":3}"));

        Tests.ErcControl.ErcControlHost.WaitUntil(() => host.Sent("Relay", CommandType.RepeatingPulse), "the valid pulse train");
        // A single Relay command carrying 3 shows that the 2.5 message sent nothing.
        Assert.Equal(3, Assert.Single(host.Commands, command => command.ObjectId == "Relay").GetAttribute<int>("Value"));
    }
}
