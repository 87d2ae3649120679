/*
 * Registers the controller's runtime types with the DI container in one extension call that
 * returns the same collection for chaining. Shared managers and both factories are singletons.
 * Every device module and driver is transient, so each GetRequiredService call made by the
 * factories yields a fresh instance for each configured device.
 */
using Microsoft.Extensions.DependencyInjection;
using Calvavio.ErcControl.DmxControl;
using Calvavio.ErcControl.DmxControl.Drivers;
using Calvavio.ErcControl.ErcBoxes;
using Calvavio.ErcControl.ExternalServices;
using Calvavio.ErcControl.IoControl;
using Calvavio.ErcControl.Modbus;
using Calvavio.ErcControl.Mqtt;
using Calvavio.ErcControl.PhilipsHue;
using Calvavio.ErcControl.Services;

namespace Calvavio.ErcControl;

/// <summary>
/// DI registration for ErcControl runtime: control modules, drivers, services, and 3rd-party devices/drivers.
/// </summary>
public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddErcControlServices(this IServiceCollection services)
    {
        // === Singleton: Application Services ===
        services.AddSingleton<GameInfoService>();
        services.AddSingleton<UdpBoxManager>();
        services.AddSingleton<HueBridgeManager>();
        services.AddSingleton<ControlModuleFactory>();
        services.AddSingleton<DriverFactory>();

        // Singleton: DMX services (GroupManager and PatternLibrary are shared)
        services.AddSingleton<DmxGroupManager>();
        services.AddSingleton<LightPatternLibrary>();
        services.AddSingleton<DmxSceneControllerService>();

        // === Transient: Per-device ControlModules ===
        services.AddTransient<DmxDevice>();
        services.AddTransient<IoDevice>();
        services.AddTransient<ModbusGatewayDevice>();
        services.AddTransient<HueBridgeDevice>();
        services.AddTransient<ExternalServiceDevice>();
        services.AddTransient<MqttDevice>();

        // === Transient: Per-driver instance ===
        services.AddTransient<ErcBoxDmx>();
        services.AddTransient<ErcBoxIo>();
        services.AddTransient<ErcBoxSBus>();
        services.AddTransient<ErcBoxMedia>();
        services.AddTransient<HueBridgeDriver>();
        services.AddTransient<EnttecPro>();
        services.AddTransient<ExternalServiceTcp>();
        services.AddTransient<ExternalServiceWeb>();
        services.AddTransient<ModbusTcpDriver>();
        services.AddTransient<MqttDriver>();

        return services;
    }
}
