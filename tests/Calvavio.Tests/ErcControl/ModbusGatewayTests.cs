using Calvavio.DeviceStandIns;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcPrimitives.Types;

namespace Calvavio.Tests.ErcControl;

[Collection("ErcControl")]
public class ModbusGatewayTests
{
    [Fact]
    public void GatewayReadsAnInputAndWritesAnOutputOfTheModbusServer()
    {
        using var server = new ModbusTcpServerStandIn();
        using var host = new ErcControlHost();
        // Discrete input 7 is the register the profile maps to channel address 2, so "Door" should
        // read 1.
        server.DiscreteInputs[7] = true;
        host.Load(new ResourceConfiguration
        {
            Devices = [new CfgDevice
            {
                Id = "Gw", Type = DeviceType.ModbusTcpGateway, IpAddress = "127.0.0.1", Port = server.Port,
                ModbusDevices = [new CfgModbusDevice { Name = "Dev", ProfileName = "P", UnitId = 1 }],
                Channels = [new CfgDeviceChannel { Id = 1, Address = 1, GroupName = "Dev", ResourceType = ResourceType.Output },
                            new CfgDeviceChannel { Id = 2, Address = 2, GroupName = "Dev", ResourceType = ResourceType.Input }]
            }],
            ModbusProfiles = [new CfgModbusProfile { Name = "P", Channels = [
                new CfgModbusProfileChannel { ChannelAddress = 1, ResourceType = ResourceType.Output, DataArea = ModbusDataArea.Coil, RegisterAddress = 5 },
                new CfgModbusProfileChannel { ChannelAddress = 2, ResourceType = ResourceType.Input, DataArea = ModbusDataArea.DiscreteInput, RegisterAddress = 7 }] }],
            Outputs = [new CfgInputOutput { Id = "Valve", DeviceId = "Gw", ChannelId = 1 }],
            Inputs = [new CfgInputOutput { Id = "Door", DeviceId = "Gw", ChannelId = 2 }],
        });

        ErcControlHost.WaitUntil(() => Equals(ErcControlHost.Value("Door"), 1), "the input value");
        ErcControlHost.Command("Valve", CommandType.SetHigh);
        ErcControlHost.WaitUntil(() => server.Coils[5], "the coil write");
        // The output value is checked only after the server shows coil 5 set.
        ErcControlHost.WaitUntil(() => Equals(ErcControlHost.Value("Valve"), 1), "the acknowledged output value");
    }
}
