/*
 * Builds room configurations with the fields a saved room stores, passes each through Serialize
 * and Deserialize, and runs the result in a LogicsHost. Start always prepends the RoomStart and
 * GameStart system components, with GameStart depending on RoomStart, and the puzzles here hang
 * off GameStart. Each test starts or resets the game through the game controller, drives inputs or
 * published values, and checks task states or the commands that reach outputs. Together they cover
 * numeric comparison in conditions, conditional effects on text inputs, lock defaults, the two
 * kinds of lock wiring, and virtual locks and switches.
 */
using Calvavio.ErcBasics;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcControl;
using Calvavio.Tests.ErcControl;

namespace Calvavio.Tests.ErcLogics;

/// <summary>Rooms with the fields the Designer's SaveRoom writes, read back as the core's upload does.</summary>
[Collection("ErcLogics")]
public class SavedRoomLogicTests
{
    /// <summary>
    /// Each dependency names its parent only by id. When no ids are given, the component has no
    /// dependencies.
    /// </summary>
    private static CfgLogicComponent Component(string id, PresentationType type, params string[] dependsOn) => new()
    {
        Id = id, Title = id, PresentationType = type,
        Dependencies = [.. dependsOn.Select(parent => new CfgDependency { ReferenceId = parent })],
    };

    private static CfgCondition Condition(string objectId, ConditionOperator op, string value) =>
        new() { ObjectId = objectId, ConditionOperator = op, Value = value };

    private static LogicsHost Start(ResourceConfiguration resources, params CfgLogicComponent[] components)
    {
        var logic = new LogicConfiguration
        {
            LogicComponents = [Component("RoomStart", PresentationType.System), Component("GameStart", PresentationType.System, "RoomStart"), .. components],
        };
        // The round trip means the host runs on what Deserialize reads, not on the objects built
        // here.
        using var stream = new MemoryStream();
        logic.Serialize(stream);
        // Rewinds the stream; otherwise Deserialize would start reading at the end of what was
        // just written.
        stream.Position = 0;
        return new LogicsHost(LogicConfiguration.Deserialize(stream)!, resources);
    }

    /// <summary>A value as a box module (or the variable manager) publishes it.</summary>
    private static void Publish(string id, object value)
    {
        // Unlike LogicsHost.Input, this accepts any object, such as a string or an Interpreted
        // value, and then waits for the dispatcher.
        DataPointManager.Instance.SetDataPointValue(id, value);
        LogicsHost.Run(() => { });
    }

    [Fact]
    public void AVariableIsComparedAsANumberWhereBothSidesAreNumbers()
    {
        var count = Component("Count", PresentationType.Puzzle, "GameStart");
        // The condition's value is the string "3". Only a numeric comparison lets "10" satisfy it.
        count.SolvedConditions = [Condition("Var2", ConditionOperator.GreaterOrEqual, "3")];
        using var host = Start(new ResourceConfiguration { InternalObjects = [new CfgInternalObject { Id = "Var2" }] }, count);
        host.Action("GameController", ActionType.StartGame);
        // One tick follows the start before any value is published, as in each test here that
        // starts the game.
        host.Tick();

        // 2 is below 3, so the puzzle stays active.
        Publish("Var2", "2");
        Assert.Equal(TaskState.Active, host.Task("Count").TaskState);
        Publish("Var2", "10"); // "10" sorts before "3" as text
        // 10 >= 3 as numbers, so the puzzle completes.
        Assert.Equal(TaskState.Completed, host.Task("Count").TaskState);
    }

    [Fact]
    public void ANegativeSensorValueIsComparedAsANegativeNumber()
    {
        var frost = Component("Frost", PresentationType.Puzzle, "GameStart");
        frost.SolvedConditions = [Condition("Temp", ConditionOperator.Less, "0")];
        using var host = Start(new ResourceConfiguration { Sensors = [new CfgSensor { Id = "Temp" }] }, frost);
        host.Action("GameController", ActionType.StartGame);
        host.Tick();

        // RawValue and Value are both -5, so the condition holds whichever of the two it reads.
        Publish("Temp", new Interpreted { RawValue = -5, Value = -5 });
        Assert.Equal(TaskState.Completed, host.Task("Frost").TaskState);
    }

    [Fact]
    public void AConditionalEffectOnATextInputRuns()
    {
        var safe = Component("Safe", PresentationType.Puzzle, "GameStart");
        // Key is never set, so the puzzle stays unsolved and only the event below can switch the
        // lamp.
        safe.SolvedConditions = [Condition("Key", ConditionOperator.Equal, "1")];
        // An OnCondition event with its own condition on the text input Code. When that condition
        // holds, the event sends On to Lamp.
        safe.Events = [new CfgEvent { EventType = EventType.OnCondition, ConditionId = "1", Conditions = [Condition("Code", ConditionOperator.Equal, "1234")],
            Commands = [new CfgCommand { ObjectId = "Lamp", CommandType = CommandType.On }] }];
        using var host = Start(new ResourceConfiguration
        {
            Inputs = [new CfgInputOutput { Id = "Key" }], Outputs = [new CfgInputOutput { Id = "Lamp" }],
            TextInputs = [new CfgTextInput { Id = "Code" }],
        }, safe);
        host.Action("GameController", ActionType.StartGame);
        host.Tick();

        // The text input receives the string "1234", which matches the event's condition exactly.
        Publish("Code", "1234");
        ErcControlHost.WaitUntil(() => host.Sent("Lamp", CommandType.On), "the text input's conditional effect");
    }

    [Fact]
    public void ALocksResetAndStartDefaultsReachItsOutput()
    {
        // A new lock in the Designer starts with reset = On (locked).
        var door = Component("Door", PresentationType.Lock);
        (door.OutputId, door.ResetDefault, door.StartDefault) = ("Magnet", SwitchDefaultType.IsOn, SwitchDefaultType.IsOff);
        using var host = Start(new ResourceConfiguration { Outputs = [new CfgInputOutput { Id = "Magnet" }] }, door);

        // ResetGame must produce the reset default, On. StartGame afterwards must produce the
        // start default, Off, on the same output.
        host.Action("GameController", ActionType.ResetGame);
        ErcControlHost.WaitUntil(() => host.Sent("Magnet", CommandType.On), "the lock's reset default (locked)");
        host.Action("GameController", ActionType.StartGame);
        ErcControlHost.WaitUntil(() => host.Sent("Magnet", CommandType.Off), "the lock's start default (unlocked)");
    }

    [Fact]
    public void EachLockTypeUsesItsInputAndPulseAsTheDesignerDescribesThem()
    {
        // Mechanical: released by a pulse; its input confirms "door locked".
        var cabinet = Component("Cabinet", PresentationType.Lock);
        (cabinet.LockType, cabinet.OutputId, cabinet.InputId, cabinet.LockPulseDuration) = (LockType.Mechanical, "Release", "CabinetLocked", TimeSpan.FromMilliseconds(250));
        // Every other type: energized output; its input says "door closed", with the door-position option.
        var gate = Component("Gate", PresentationType.Lock);
        (gate.LockType, gate.OutputId, gate.InputId, gate.DoorPositionCondition) = (LockType.Switch, "GateMagnet", "GateClosed", DoorPositionConditionType.Closed);
        using var host = Start(new ResourceConfiguration
        {
            Inputs = [new CfgInputOutput { Id = "CabinetLocked" }, new CfgInputOutput { Id = "GateClosed" }],
            Outputs = [new CfgInputOutput { Id = "Release" }, new CfgInputOutput { Id = "GateMagnet" }],
        }, cabinet, gate);

        // For a mechanical lock the input reports "locked", so the value 1 makes the task read as
        // on.
        host.Input("CabinetLocked", 1);
        Assert.True(host.Task("Cabinet").IsOn);
        // Unlocking the mechanical lock sends a pulse to its output instead of switching it.
        host.Action("VisualTaskManager", ActionType.Unlock, ("TaskId", "Cabinet"));
        // Exactly one command may have gone to Release; a second one would fail Assert.Single.
        var pulse = Assert.Single(host.Commands, command => command.ObjectId == "Release");
        // The pulse length comes from LockPulseDuration, 250 ms, and is carried in the "Duration"
        // attribute.
        Assert.Equal((CommandType.Pulse, TimeSpan.FromMilliseconds(250)), (pulse.CommandType, pulse.GetAttribute<TimeSpan>("Duration")));

        host.Tick();
        // The state request is sent before Gate is read, so its status has been notified to the
        // host.
        host.Action("VisualTaskManager", ActionType.RequestTaskState);
        Assert.Equal(TaskState.Unready, host.Task("Gate").TaskState); // the door is not closed
        // Reporting the door as closed, followed by the next tick, moves the gate from Unready to
        // Inactive.
        host.Input("GateClosed", 1);
        host.Tick();
        Assert.Equal(TaskState.Inactive, host.Task("Gate").TaskState);
        // Locking the switch-type lock turns its output on, which is recorded as On to GateMagnet.
        host.Action("VisualTaskManager", ActionType.Lock, ("TaskId", "Gate"));
        Assert.True(host.Sent("GateMagnet", CommandType.On));
    }

    [Fact]
    public void AVirtualLockRunsItsOpenedEffectsAsItUnlocksAndAVirtualSwitchAsItGoesOn()
    {
        // Each effect sends On to a single output, so the output that receives On shows which
        // event ran.
        CfgEvent Effect(EventType type, string outputId) => new() { EventType = type, Commands = [new CfgCommand { ObjectId = outputId, CommandType = CommandType.On }] };
        var door = Component("Door", PresentationType.Lock);
        // No OutputId is set, so only the events produce commands.
        door.LockType = LockType.Virtual;
        door.Events = [Effect(EventType.LockOpened, "Opened"), Effect(EventType.LockClosed, "Closed")];
        var fan = Component("Fan", PresentationType.Switch);
        fan.SwitchType = SwitchType.Virtual;
        // The switch's on effect uses the LockOpened event type, the same type the lock runs when
        // it unlocks.
        fan.Events = [Effect(EventType.LockOpened, "FanOn")];
        using var host = Start(new ResourceConfiguration { Outputs = [.. new[] { "Opened", "Closed", "FanOn" }.Select(id => new CfgInputOutput { Id = id })] }, door, fan);

        host.Action("VisualTaskManager", ActionType.Lock, ("TaskId", "Door"));
        ErcControlHost.WaitUntil(() => host.Sent("Closed", CommandType.On), "the lock's closed effect as it locks");
        host.Action("VisualTaskManager", ActionType.Unlock, ("TaskId", "Door"));
        ErcControlHost.WaitUntil(() => host.Sent("Opened", CommandType.On), "the lock's opened effect as it unlocks");
        host.Action("VisualTaskManager", ActionType.SwitchOn, ("TaskId", "Fan"));
        ErcControlHost.WaitUntil(() => host.Sent("FanOn", CommandType.On), "the switch's on effect");
    }
}
