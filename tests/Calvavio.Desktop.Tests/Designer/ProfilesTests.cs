using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.ViewModels;
using Calvavio.ErcPrimitives.Types;
using Microsoft.Extensions.Configuration;

namespace Calvavio.Desktop.Tests.Designer;

/// <summary>
/// The profile files shipped beside the Designer, bound as RoomDirector builds its configuration.
/// ProfileManager.Init reads RoomDirector.Instance (WPF), so its two Get calls are repeated here;
/// the DMX template and Modbus profile readers take the configuration themselves.
/// </summary>
[Collection("Designer")]
public class ProfilesTests
{
    [Fact]
    public void EveryDeviceTypeTheCoreDrivesHasAProfileWithTheChannelsItsDriverAddresses()
    {
        var config = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: false)
            .AddJsonFile("profiles_devices.json", optional: false)
            .AddJsonFile("profiles_nodes.json", optional: false)
            .AddJsonFile("profiles_dmx.json", optional: false)
            .AddJsonFile("profiles_modbus.json", optional: false)
            .Build();
        var devices = (config.GetSection("DeviceProfiles").Get<List<DeviceProfile>>() ?? []).Where(p => p.Visible).ToList();
        var nodes = (config.GetSection("DeviceNodeProfiles").Get<List<DeviceNodeProfile>>() ?? []).Where(p => p.Visible).ToList();

        // The types ControlModuleFactory.Create makes a module for, one profile each (ProfileManager keys them by name).
        DeviceType[] driven = [DeviceType.CalvavioDmxBox, DeviceType.DmxEnttecPro, DeviceType.HueBridge, DeviceType.ModbusTcpGateway,
            DeviceType.MqttDevice, DeviceType.CustomIoBox, DeviceType.CalvavioSBusBox, DeviceType.RobotElectronicsETH484,
            DeviceType.CalvavioMediaBox, DeviceType.CalvavioAudioBox, DeviceType.CustomSmartBox, DeviceType.CustomService, DeviceType.WebPlayer];
        Assert.Equal(driven.Order(), devices.Select(p => p.DeviceType).Order());
        Assert.Equal(devices.Count + nodes.Count, devices.Select(p => p.ProfileName).Concat(nodes.Select(p => p.ProfileName)).Distinct().Count());
        // NewDevice and NewDeviceNode read every channel's capabilities; the first one becomes its resource type.
        Assert.All(devices.SelectMany(p => p.Channels).Concat(nodes.SelectMany(p => p.Channels)), c => Assert.NotEmpty(c.Capabilities));
        // External services address a smart object by its name, so each is named once per device and has a type.
        foreach (var profile in devices)
        {
            var smart = profile.Channels.Where(c => c.Capabilities.Contains(ResourceType.SmartObject)).ToList();
            Assert.All(smart, c => Assert.NotNull(c.ObjectType));
            Assert.Equal(smart.Count, smart.Select(c => c.ExternalObjectName).Where(n => !string.IsNullOrEmpty(n)).Distinct().Count());
        }
        // The Audio Box's players and input exist only through its profile (its channel dialog offers neither).
        var audio = devices.Single(p => p.DeviceType == DeviceType.CalvavioAudioBox).Channels.Select(c => c.ObjectType).ToList();
        Assert.Contains(SmartObjectType.AudioPlayer, audio);
        Assert.Contains(SmartObjectType.AudioInput, audio);
        // ErcBoxIo configures addresses 1-12; ErcBoxSBus configures these node types with these addresses.
        Assert.Equal(Enumerable.Range(1, 12), devices.Single(p => p.DeviceType == DeviceType.CustomIoBox).Channels.Select(c => c.Address));
        var nodeAddresses = new Dictionary<DeviceNodeType, int>
        {
            [DeviceNodeType.RFID4Reader] = 1, [DeviceNodeType.EightInputByte] = 8, [DeviceNodeType.OneByteChase] = 8,
            [DeviceNodeType.InducedNode1] = 4, [DeviceNodeType.InducedNode2] = 4, [DeviceNodeType.InducedNode3] = 4,
        };
        Assert.Equal(nodeAddresses.Keys.Order(), nodes.Select(n => n.DeviceNodeType).Order());
        Assert.All(nodes, n => Assert.Equal(Enumerable.Range(1, nodeAddresses[n.DeviceNodeType]), n.Channels.Select(c => c.Address)));

        // No DMX templates or Modbus profiles are shipped; the Designer's readers take the empty sections.
        var dmx = new DmxPersonalityViewModel(config);
        dmx.AddBuiltInPersonalities();
        Assert.Empty(dmx.ItemCollection);
        var modbus = new ModbusProfileViewModel(config);
        modbus.AddBuiltInProfiles();
        Assert.Empty(modbus.ItemCollection);
    }
}
