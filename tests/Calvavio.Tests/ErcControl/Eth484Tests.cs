using Calvavio.DeviceStandIns;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcPrimitives.Types;

namespace Calvavio.Tests.ErcControl;

/// <summary>
/// Tests in one xUnit collection never run in parallel with each other, and these tests read values
/// and send commands through static ErcControlHost members.
/// </summary>
[Collection("ErcControl")]
public class Eth484Tests
{
    [Fact]
    public void RelayIsSwitchedAndAnInputIsRead()
    {
        using var board = new Eth484StandIn();
        using var host = new ErcControlHost();
        // Bit 1 is set. With bit index equal to input address minus one, 0b10 marks address 2, so
        // the "Key" input bound to channel address 2 should read 1.
        board.Inputs = 0b10;
        host.Load(new ResourceConfiguration
        {
            Devices = [new CfgDevice
            {
                Id = "Eth", Type = DeviceType.RobotElectronicsETH484, IpAddress = "127.0.0.1", Port = board.Port,
                Channels = [new CfgDeviceChannel { Id = 1, Address = 1, ResourceType = ResourceType.Output },
                            new CfgDeviceChannel { Id = 2, Address = 2, ResourceType = ResourceType.Input }]
            }],
            Outputs = [new CfgInputOutput { Id = "Relay", DeviceId = "Eth", ChannelId = 1 }],
            Inputs = [new CfgInputOutput { Id = "Key", DeviceId = "Eth", ChannelId = 2 }],
        });
        // The test waits first for the connection and then for the first read of input bit 1, and
        // only then sends the relay command.
        ErcControlHost.WaitUntil(() => host.Module().ConnectionState == DeviceConnectionState.Connected, "the board connection");
        ErcControlHost.WaitUntil(() => Equals(ErcControlHost.Value("Key"), 1), "the input value");

        ErcControlHost.Command("Relay", CommandType.SetHigh);
        // Output channels 1-8 are the board's relays 9-16.
        ErcControlHost.WaitUntil(() => board.Relays[9], "the relay");
    }

    [Fact]
    public void SetDigitalOnAnInvertedRelayDrivesItLikeOn()
    {
        using var board = new Eth484StandIn();
        using var host = new ErcControlHost();
        host.Load(new ResourceConfiguration
        {
            Devices = [new CfgDevice
            {
                Id = "Eth", Type = DeviceType.RobotElectronicsETH484, IpAddress = "127.0.0.1", Port = board.Port,
                Channels = [new CfgDeviceChannel { Id = 1, Address = 1, ResourceType = ResourceType.Output }]
            }],
            Outputs = [new CfgInputOutput { Id = "Relay", DeviceId = "Eth", ChannelId = 1, Invert = true }],
        });
        ErcControlHost.WaitUntil(() => host.Module().ConnectionState == DeviceConnectionState.Connected, "the board connection");

        // Off is sent first, so the inverted output drives relay 9 on. The SetDigital with Value 1
        // below must then drive the same relay off.
        ErcControlHost.Command("Relay", CommandType.Off);
        ErcControlHost.WaitUntil(() => board.Relays[9], "the inverted Off");
        ErcControlHost.Command("Relay", CommandType.SetDigital, new() { ["Value"] = 1 });
        ErcControlHost.WaitUntil(() => !board.Relays[9], "the inverted SetDigital 1");
    }

    [Fact]
    public void ASimulatedInputKeepsItsLastHardwareValueUntilASimulatedValueArrives()
    {
        using var board = new Eth484StandIn();
        using var host = new ErcControlHost();
        // Address 2 starts high, so Key has a hardware value of 1 before simulation begins.
        board.Inputs = 0b10;
        host.Load(new ResourceConfiguration
        {
            Devices = [new CfgDevice
            {
                Id = "Eth", Type = DeviceType.RobotElectronicsETH484, IpAddress = "127.0.0.1", Port = board.Port,
                Channels = [new CfgDeviceChannel { Id = 2, Address = 2, ResourceType = ResourceType.Input },
                            new CfgDeviceChannel { Id = 3, Address = 3, ResourceType = ResourceType.Input }]
            }],
            Inputs = [new CfgInputOutput { Id = "Key", DeviceId = "Eth", ChannelId = 2 },
                      new CfgInputOutput { Id = "Door", DeviceId = "Eth", ChannelId = 3 }],
        });
        ErcControlHost.WaitUntil(() => Equals(ErcControlHost.Value("Key"), 1), "the input value");

        // Once simulation starts for Key, its value no longer follows hardware reads. The next
        // assignment clears bit 1 (Key, address 2) and sets bit 2 (Door, address 3).
        ErcControlHost.Command("Key", CommandType.CommandSimulationStart);
        // Both inputs change in one poll; the board's inputs are read in address order.
        board.Inputs = 0b100;
        // Door reaching 1 shows that the poll reading 0b100 was handled. Key still reading 1 then
        // shows that the poll's 0 at address 2 was not applied to it.
        ErcControlHost.WaitUntil(() => Equals(ErcControlHost.Value("Door"), 1), "the next poll");
        Assert.Equal(1, ErcControlHost.Value("Key"));
    }

    [Fact]
    public void ARelaySwitchedAsSoonAsTheBoardReportsConnectedIsSent()
    {
        using var board = new Eth484StandIn();
        // The driver runs without a host, so only the handler below reacts to its notifications.
        // Start gets the handler and an empty collection.
        var driver = new Calvavio.ErcControl.RobotElectronics.RobotElectronicsETH484("127.0.0.1", board.Port);
        driver.Start(new SwitchOnConnect(driver), []);
        try
        {
            // Relay 9 is the board relay that pin 1 drives, as in the output tests above.
            ErcControlHost.WaitUntil(() => board.Relays[9], "the relay switched on connect");
        }
        finally
        {
            // Stopping in finally ends the driver even when the wait fails.
            driver.Stop();
        }
    }

    /// <summary>Switches relay 1 from within the driver's Connected notification, as a module reacting to it would.</summary>
    private sealed class SwitchOnConnect(Calvavio.ErcControl.RobotElectronics.RobotElectronicsETH484 driver) : Calvavio.ErcControl.IDriverStateHandler
    {
        /// <summary>
        /// Only the Connected state triggers SetPin, so the relay command is issued from inside the
        /// driver's own connection notification.
        /// </summary>
        public void ConnectionStateChanged()
        {
            if (driver.GetConnectionState() == DeviceConnectionState.Connected)
                driver.SetPin(1, true, TimeSpan.Zero);
        }

        /// <summary>
        /// The remaining members do nothing or return a fixed id; the test needs only the
        /// connection notification.
        /// </summary>
        public void InputChanged(Calvavio.ErcControl.DeviceChannel channel, object value) { }
        public void OutputChanged(Calvavio.ErcControl.DeviceChannel channel, object value) { }
        public void ProcessControllerDependent(Calvavio.ErcControl.ErcBoxes.NodeStatus nodeStatus, byte[] status) { }
        public int GetNumericId() => 1;
    }
}
