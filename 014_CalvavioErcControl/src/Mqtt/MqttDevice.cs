/*
 * Runs an external-service device whose MQTT driver is built from this device's entry in the
 * resource configuration.
 */
using Calvavio.ErcBasics.Config;
using Calvavio.ErcControl.ErcBoxes;
using Calvavio.ErcControl.ExternalServices;
using Calvavio.ErcControl.Services;
using Calvavio.ErcPrimitives.Types;
using System.Linq;

namespace Calvavio.ErcControl.Mqtt;

public sealed class MqttDevice : ExternalServiceDevice
{
    private readonly DriverFactory _driverFactory;

    public MqttDevice(UdpBoxManager udpBoxManager, DriverFactory driverFactory, GameInfoService gameInfoService)
        : base(udpBoxManager, driverFactory, gameInfoService)
    {
        _driverFactory = driverFactory;
    }

    protected override void InitDriver(ResourceConfiguration resourceConfiguration)
    {
        // Single throws unless the configuration holds exactly one device with this Id. A port of
        // 0 means unset and falls back to 1883, the standard MQTT port. The driver type and driver
        // are assigned before StartDriver runs.
        var configuration = resourceConfiguration.Devices.Single(device => device.Id == Id);
        _driverType = DeviceType.MqttDevice;
        _driver = _driverFactory.Create(DeviceType.MqttDevice,
            new DriverSettings { IpAddress = configuration.IpAddress, Port = configuration.Port == 0 ? 1883 : configuration.Port, NumericId = NumericId });
        StartDriver();
    }
}
