/*
 * Picks the driver class for a device type, resolves a new instance from the container and
 * initializes it with the given settings before returning it. The mapping is finer than in the
 * module factory: a DmxInterface gets an EnttecPro while an ErcBoxDmx gets an ErcBoxDmx driver,
 * and ErcBoxMedia, SoundEnvironment and Projector share the ErcBoxMedia driver.
 */
using Microsoft.Extensions.DependencyInjection;
using Calvavio.ErcControl.DmxControl.Drivers;
using Calvavio.ErcControl.ErcBoxes;
using Calvavio.ErcControl.ExternalServices;
using Calvavio.ErcControl.Modbus;
using Calvavio.ErcControl.Mqtt;
using Calvavio.ErcControl.PhilipsHue;
using Calvavio.ErcControl.RobotElectronics;
using Calvavio.ErcPrimitives.Types;

namespace Calvavio.ErcControl.Services;

public class DriverFactory(IServiceProvider serviceProvider)
{
    public DriverBase Create(DeviceType deviceType, DriverSettings driverSettings)
    {
        // Types with no arm throw ArgumentException before any driver is resolved or initialized.
        DriverBase driver = deviceType switch
        {
            DeviceType.CalvavioDmxBox => serviceProvider.GetRequiredService<ErcBoxDmx>(),
            DeviceType.DmxEnttecPro => serviceProvider.GetRequiredService<EnttecPro>(),
            DeviceType.HueBridge => serviceProvider.GetRequiredService<HueBridgeDriver>(),
            DeviceType.ModbusTcpGateway => serviceProvider.GetRequiredService<ModbusTcpDriver>(),
            DeviceType.MqttDevice => serviceProvider.GetRequiredService<MqttDriver>(),
            DeviceType.CalvavioSBusBox => serviceProvider.GetRequiredService<ErcBoxSBus>(),
            DeviceType.CalvavioMediaBox or DeviceType.CalvavioAudioBox or DeviceType.CustomSmartBox
                => serviceProvider.GetRequiredService<ErcBoxMedia>(),
            DeviceType.CustomIoBox => serviceProvider.GetRequiredService<ErcBoxIo>(),
            DeviceType.CustomService => serviceProvider.GetRequiredService<ExternalServiceTcp>(),
            DeviceType.WebPlayer => serviceProvider.GetRequiredService<ExternalServiceWeb>(),
            DeviceType.RobotElectronicsETH484 => new RobotElectronicsETH484(driverSettings.IpAddress, driverSettings.Port),
            _ => throw new ArgumentException($"Driver can't be created, device type {deviceType} is not supported")
        };

        // The factory keeps no reference, so the caller owns the initialized driver it returns.
        driver.Initialize(driverSettings);
        return driver;
    }
}
