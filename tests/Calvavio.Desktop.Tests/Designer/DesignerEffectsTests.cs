using Calvavio.DeviceStandIns;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcControl;
using Calvavio.ErcCoreWebClient;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcPrimitives.Types;
using Calvavio.ExternalUdpInterface;
using Calvavio.Tests.CoreServer;
using FTD2XX_NET;
using Room = Calvavio.Desktop.Tests.AudioBox.AudioBoxRuntimeTests.Room;

namespace Calvavio.Desktop.Tests.Designer;

/// <summary>
/// Effects as the Designer saves them: the command of the function bar's row for the object's kind and
/// the attributes CommandModel.GetAttributes writes for it (CommandModel itself needs WPF; the
/// attributes below are what it writes in its default units), stored as LogicComponentViewModel stores
/// them and run by the core.
/// </summary>
[Collection("CoreServer")]
public class DesignerEffectsTests
{
    /// <summary>The row's command, checked to be offered for the kind as ObjectTimeBarModel offers rows.</summary>
    internal static CommandType Offered(CommandType type, ResourceType kind, SmartObjectType? smartObject = null, LightType? light = null)
    {
        var row = CommandInfoHelper.CommandInfoList[type];
        // A null smartObject or light skips that check, so Offered(Pulse, Output) only tests
        // ResourceTypes, while the Fade on "Spot" must also list Dimmer among the row's
        // LightTypes.
        Assert.True(row.ResourceTypes.Contains(kind) && (smartObject is null || row.ExternalObjectTypes.Contains(smartObject.Value))
            && (light is null || row.LightTypes.Contains(light.Value)), $"{type} is offered for {kind}");
        // Returning the type unchanged lets the check sit inline as the CommandType argument of
        // Effect.
        return type;
    }

    /// <summary>
    /// Each pair becomes a CfgAttribute whose Value is the text ToStringAndType produces and whose
    /// DataType is the type it reports, so int, double, TimeSpan and Color values all go through
    /// one path.
    /// </summary>
    internal static CfgCommand Effect(string objectId, CommandType type, params (string Name, object Value)[] attributes) => new()
    {
        ObjectId = objectId, CommandType = type,
        Attributes = [.. attributes.Select(a => new CfgAttribute { Name = a.Name, Value = a.Value.ToStringAndType(out var dataType), DataType = dataType })],
    };

    /// <summary>
    /// Address equals the channel id, so channel 3 is address 3.
    /// </summary>
    private static CfgDeviceChannel Channel(int id, ResourceType type) => new() { Id = id, Address = id, ResourceType = type };

    [Fact]
    public async Task EachKindsEffectReachesItsReceiver()
    {
        // LastEnttecFrame later reads the lights' frame from this file, and the variable is set
        // before the core starts.
        var ftdiFile = Path.GetTempFileName();
        Environment.SetEnvironmentVariable(FTDI.OutputVariable, ftdiFile);
        try
        {
            var port = Calvavio.Tests.TestPorts.GetFree();
            // This block disposes the core before the audio room below starts its own.
            await using (var core = await CoreServerHost.StartAsync(new() { ["BoxSettings:Port"] = port.ToString() }))
            {
                using var box = new ErcBoxStandIn("IO01", (byte)DeviceType.CustomIoBox, port: port);
                await using var hub = await core.ConnectAsync();
                // Each fixture has one dimmer channel "L"; Fx1 starts at DMX channel 1 and Fx2 at
                // 2.
                CfgDmxFixture Fixture(string name, int dmxChannel) => new() { Name = name, DmxChannel = dmxChannel, Channels = [new CfgDmxChannelDefinition { Name = "L", LightType = LightType.Dimmer }] };
                // A light channel finds its fixture through GroupName and its fixture channel
                // through ExternalObjectName "L".
                CfgDeviceChannel Light(int id, string fixture) => new() { Id = id, GroupName = fixture, ExternalObjectName = "L", ResourceType = ResourceType.Light, LightType = LightType.Dimmer };
                // Outputs take channel i + 1 in list order: Relay 1, Bell 2, Magnet 3, Fan 4, Horn
                // 5. Valve takes actuator channel 6. The Washes group holds only Usb channel 2,
                // the Wash light.
                await core.Api.SetResourceConfigAsync(CoreServerHost.Xml(new ResourceConfiguration
                {
                    Devices =
                    [
                        new CfgDevice { Id = "Box1", Type = DeviceType.CustomIoBox, HardwareId = "IO01",
                            Channels = [.. Enumerable.Range(1, 5).Select(id => Channel(id, ResourceType.Output)), Channel(6, ResourceType.Actuator)] },
                        new CfgDevice { Id = "Usb", Type = DeviceType.DmxEnttecPro, HardwareId = "DMX1",
                            Fixtures = [Fixture("Fx1", 1), Fixture("Fx2", 2)], Channels = [Light(1, "Fx1"), Light(2, "Fx2")] },
                    ],
                    Outputs = [.. new[] { "Relay", "Bell", "Magnet", "Fan", "Horn" }.Select((id, i) => new CfgInputOutput { Id = id, DeviceId = "Box1", ChannelId = i + 1 })],
                    Actuators = [new CfgActuator { Id = "Valve", DeviceId = "Box1", ChannelId = 6 }],
                    Lights = [new CfgLight { Id = "Spot", LightType = LightType.Dimmer, DeviceId = "Usb", ChannelId = 1 },
                              new CfgLight { Id = "Wash", LightType = LightType.Dimmer, DeviceId = "Usb", ChannelId = 2 }],
                    DmxGroups = [new CfgDmxGroup { ObjectId = "Washes", LightType = LightType.Dimmer, MemberChannels = [new CfgDmxGroupMemberChannel { DeviceId = "Usb", ChannelId = 2 }] }],
                    InternalObjects = [new CfgInternalObject { Id = "Var" }],
                }));
                await core.Api.StartModulesAsync();

                var show = new CfgLogicComponent { Id = "Show", Title = "Show", PresentationType = PresentationType.Operation };
                // The Launch event carries one effect per kind. The OnCondition event with
                // ConditionId "1" is reached only through the test command below.
                show.Events = [new CfgEvent { EventType = EventType.Launch, Commands =
                [
                    Effect("Spot", Offered(CommandType.Fade, ResourceType.Light, light: LightType.Dimmer), ("ByteValue", 128), ("Duration", TimeSpan.Zero)),
                    Effect("Washes", Offered(CommandType.SetValues, ResourceType.Light, light: LightType.Dimmer), ("ByteValue", 200)),
                    Effect("Relay", Offered(CommandType.SetValue, ResourceType.Output), ("Value", 1)),
                    Effect("Bell", Offered(CommandType.Pulse, ResourceType.Output), ("Duration", TimeSpan.FromSeconds(5))),
                    Effect("Valve", Offered(CommandType.SetRelativeOutput, ResourceType.Actuator), ("Proportion", 0.4)),
                    Effect("Var", Offered(CommandType.SetValue, ResourceType.InternalObject), ("Value", 7)),
                    Effect("Door", Offered(CommandType.LockOperation, ResourceType.LogicComponentLock)),
                    Effect("FanSwitch", Offered(CommandType.SwitchOnOperation, ResourceType.LogicComponentSwitch)),
                    Effect("Siren", Offered(CommandType.StartOperation, ResourceType.LogicComponentOperation), ("RepeatCount", 0), ("Duration", TimeSpan.Zero)),
                ] }, new CfgEvent { EventType = EventType.OnCondition, ConditionId = "1", Commands = [Effect("Var", CommandType.SetValue, ("Value", 9))] }];
                // Show starts Siren with RepeatCount 0, and Siren's launch turns Horn on, so Horn
                // at 1 shows the started operation ran.
                var siren = new CfgLogicComponent { Id = "Siren", Title = "Siren", PresentationType = PresentationType.Operation,
                    Events = [new CfgEvent { EventType = EventType.Launch, Commands = [Effect("Horn", Offered(CommandType.On, ResourceType.Output))] }] };
                // Door and FanSwitch are a lock and a switch bound to the outputs Magnet and Fan.
                // The expected values below put both at 1 after LockOperation and
                // SwitchOnOperation.
                await core.Api.SetLogicConfigAsync(CoreServerHost.Xml(new LogicConfiguration
                {
                    Languages = ["English"],
                    LogicComponents = [show, siren, new CfgLogicComponent { Id = "Door", Title = "Door", PresentationType = PresentationType.Lock, OutputId = "Magnet" },
                        new CfgLogicComponent { Id = "FanSwitch", Title = "Fan", PresentationType = PresentationType.Switch, OutputId = "Fan" }],
                }));
                await core.Api.StartLogicsAsync();
                await CoreServerHost.WaitUntilAsync(() => Task.FromResult(box.Acknowledged.Any(m => m.MessageType == UdpPacketMessageType.Configuration)), "the box configured");

                await hub.Invoke(ErcCoreHubFunctionNames.EnqueueAction, "VisualTaskManager", nameof(ActionType.Launch), new[] { DtoTypedAttribute.FromValue("TaskId", "Show") });

                // This gives null when no data point exists for the id.
                static object? Value(string id) => DataPointManager.Instance.GetDataPoint(id)?.Value;
                (string, object)[] expected = [("Relay", 1), ("Valve", 0.4), ("Var", "7"), ("Magnet", 1), ("Fan", 1), ("Horn", 1)];
                // Equals compares boxed values with their types, so Var must hold the string "7",
                // while Relay holds int 1 and Valve double 0.4; an int 7 would never match.
                foreach (var (id, value) in expected)
                    await CoreServerHost.WaitUntilAsync(() => Task.FromResult(Equals(Value(id), value)), $"{id} at {value}");
                // A conditional effect's Test: CommandSequenceModel.SendStartAsync names it as GetRuntimeSequenceId builds it
                // and ConnectionService.TestCommandSequence sends it on (both need WPF), the core runs it under that id only.
                await Assert.ThrowsAnyAsync<Exception>(() => core.Api.TestCommandSequenceAsync("Show.OnCondition", 0, 0));
                // The id joins the component id, the event type and the ConditionId with dots.
                await core.Api.TestCommandSequenceAsync("Show.OnCondition.1", 0, 0);
                // Var moves from "7" to "9" only through the conditional effect.
                await CoreServerHost.WaitUntilAsync(() => Task.FromResult(Equals(Value("Var"), "9")), "the conditional effect's Var");
                // As reported: the box's connection, which may come after its configuration, sends the
                // outputs' states again and ends the pulse's record.
                await CoreServerHost.WaitUntilAsync(() => Task.FromResult(hub.DataPoints.Any(d => d.ObjectId == "Bell" && d.OutputPulse?.HighDuration == TimeSpan.FromSeconds(5))), "the Bell's pulse");
                // frame[0] is Spot's DMX channel 1, at 128 from the Fade. frame[1] is Wash's
                // channel 2, at 200 from the SetValues sent to the Washes group.
                await CoreServerHost.WaitUntilAsync(() => Task.FromResult(Calvavio.Tests.ErcControl.ErcControlHost.LastEnttecFrame(ftdiFile) is { } frame && frame[0] == 128 && frame[1] == 200), "the lights' DMX channels");
                // The group has a data point of its own besides its member light.
                Assert.NotNull(Value("Washes"));
            }

            // The Audio Box opens its input on the player channel the Designer's effect names.
            await using var room = new Room();
            // The room is AudioBoxRuntimeTests' fixture, started without the core above.
            await room.StartAsync();
            // The command goes straight to MicInput by the string name of the checked command
            // type, with no logic component in between.
            await room.Hub.Invoke(ErcCoreHubFunctionNames.InvokeCommand, "MicInput",
                Offered(CommandType.SimpleAudioOpenChannel, ResourceType.SmartObject, SmartObjectType.AudioInput).ToString(),
                new[] { DtoTypedAttribute.FromValue("AudioPlayerChannel", "Music") });
            // The room's expected line is tab-separated: Play, Card1, 0, Mic1, 1.
            await CoreServerHost.WaitUntilAsync(() => Task.FromResult(room.Lines().Contains("Play\tCard1\t0\tMic1\t1")), "the input on the music's output");
        }
        finally
        {
            // The variable is cleared even when an assertion fails, so later tests in the
            // collection do not write DMX frames to this file.
            Environment.SetEnvironmentVariable(FTDI.OutputVariable, null);
        }
        // Deletion runs only after the variable has been cleared.
        File.Delete(ftdiFile);
    }

    [Fact]
    public void ARoomHoldingTheCoresNamesLoads()
    {
        // The names the core's receivers take and its own code writes (the task commands CommandSequence
        // routes, the DMX scene service's light commands, the microphone's audio channel commands): the
        // Designer rebuilds each saved effect through its row (LogicComponentViewModel.SetRoom, CommandModel).
        CommandType[] coreNames = [CommandType.StartOperation, CommandType.CancelOperation, CommandType.LockOperation, CommandType.UnlockOperation,
            CommandType.SwitchOnOperation, CommandType.SwitchOffOperation, CommandType.SetValues, CommandType.Fade, CommandType.PlayLightPattern,
            CommandType.SimpleAudioOpenChannel, CommandType.SimpleAudioCloseChannel, CommandType.SetValue, CommandType.Pulse, CommandType.PulseOutputRepeating,
            CommandType.SetRelativeOutput, CommandType.SetRelativeOutputProp, CommandType.PlayScene, CommandType.PlayDmxScene, CommandType.Execute];
        // Each listed type must be a key of CommandInfoList, and a missing one fails with "<name>
        // loads".
        Assert.All(coreNames, name => Assert.True(CommandInfoHelper.CommandInfoList.ContainsKey(name), $"{name} loads"));
    }
}
