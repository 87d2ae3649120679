using System.Drawing;
using System.Text.Json;
using Calvavio.DeviceStandIns;
using Calvavio.ErcBasics;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcControl.PhilipsHue;
using Calvavio.ErcPrimitives.Types;

namespace Calvavio.Tests.ErcControl;

[Collection("ErcControl")]
public class HueBridgeTests
{
    [Fact]
    public async Task LightCommandReachesTheBridge()
    {
        await using var bridge = new HueBridgeStandIn();
        var lightId = Guid.NewGuid();
        // The light starts off, at zero brightness, under the Id that the channel names as its
        // HueDeviceId.
        bridge.Add("light", new { id = lightId.ToString(), on = new { on = false }, dimming = new { brightness = 0.0 }, metadata = new { name = "Lamp" } });
        await bridge.StartAsync();
        var storage = Directory.CreateTempSubdirectory().FullName;
        // StorageBasePath is static, so its old value is kept here and put back in finally.
        var previousStorage = BasicInfo.StorageBasePath;
        BasicInfo.StorageBasePath = storage;
        try
        {
            // The bridge is known from the cache file, so nothing is discovered on the network.
            Directory.CreateDirectory(Path.Combine(storage, BasicInfo.CoreConfigDir));
            File.WriteAllText(Path.Combine(storage, BasicInfo.CoreConfigDir, BasicInfo.HueBridgeCacheFileName),
                JsonSerializer.Serialize(new[] { new HueBridgeInfo { BridgeId = "b1", IpAddress = bridge.Address } }));
            using var host = new ErcControlHost();
            // The cache is read before Load, so bridge "b1" is already known when the device with
            // HardwareId "b1" is loaded.
            host.Get<HueBridgeManager>().ReadBridgeCacheFile();
            host.Load(new ResourceConfiguration
            {
                Devices = [new CfgDevice
                {
                    Id = "Hue", Type = DeviceType.HueBridge, HardwareId = "b1", HueApiKey = bridge.ApplicationKey,
                    Channels = [new CfgDeviceChannel { Id = 1, ResourceType = ResourceType.Light, LightType = LightType.Rgb, HueDeviceId = lightId, HueDeviceType = "light" }]
                }],
                Lights = [new CfgLight { Id = "Lamp", LightType = LightType.Rgb, DeviceId = "Hue", ChannelId = 1 }],
            });

            ErcControlHost.Command("Lamp", CommandType.SetLightOn, new() { ["Intensity"] = 1.0, ["Color"] = Color.Red });

            // Only the "on.on" field of the PUT body is checked; the intensity and color sent are
            // not asserted.
            ErcControlHost.WaitUntil(() => bridge.Puts.Any(p => p.Type == "light" && p.Id == lightId && p.Body["on"]?["on"]?.GetValue<bool>() == true), "the light update");
        }
        finally
        {
            BasicInfo.StorageBasePath = previousStorage;
            // The recursive delete also removes the config directory and the cache file written
            // into it.
            Directory.Delete(storage, true);
        }
    }
}
