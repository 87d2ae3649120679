/*
 * Maps a configured device's type to the control module class that handles it, resolves a fresh
 * module from the container, initializes it with the device configuration and records it. Several
 * device types share one module class; for example ErcBoxIo, SBusInterface and RobotElectronics
 * all become an IoDevice.
 */
using Microsoft.Extensions.DependencyInjection;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcControl.DmxControl;
using Calvavio.ErcControl.ExternalServices;
using Calvavio.ErcControl.IoControl;
using Calvavio.ErcControl.Modbus;
using Calvavio.ErcControl.Mqtt;
using Calvavio.ErcControl.PhilipsHue;
using Calvavio.ErcPrimitives.Types;

namespace Calvavio.ErcControl.Services;

public class ControlModuleFactory(IServiceProvider serviceProvider)
{
    /// <summary>
    /// Every created module is kept here; the factory is a singleton, so the list lives as long as
    /// the container.
    /// </summary>
    private readonly List<ControlModule> _controlModules = [];

    public ControlModule Create(CfgDevice device)
    {
        ControlModule controlModule = device.Type switch
        {
            DeviceType.CalvavioDmxBox or DeviceType.DmxEnttecPro
                => serviceProvider.GetRequiredService<DmxDevice>(),
            DeviceType.HueBridge
                => serviceProvider.GetRequiredService<HueBridgeDevice>(),
            DeviceType.ModbusTcpGateway
                => serviceProvider.GetRequiredService<ModbusGatewayDevice>(),
            DeviceType.MqttDevice
                => serviceProvider.GetRequiredService<MqttDevice>(),
            DeviceType.CustomIoBox or DeviceType.CalvavioSBusBox or DeviceType.RobotElectronicsETH484
                => serviceProvider.GetRequiredService<IoDevice>(),
            DeviceType.CalvavioMediaBox or DeviceType.CalvavioAudioBox or DeviceType.CustomSmartBox
                or DeviceType.CustomService or DeviceType.WebPlayer
                => serviceProvider.GetRequiredService<ExternalServiceDevice>(),
            _ => throw new ArgumentException($"Device can't be created, device type {device.Type} is not supported")
        };

        // Initialize runs before the module is recorded, so an exception there leaves the list
        // unchanged and propagates to the caller.
        controlModule.Initialize(device);
        _controlModules.Add(controlModule);
        return controlModule;
    }
}
