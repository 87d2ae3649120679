using Calvavio.ErcBasics;
using Calvavio.ErcControl;
using Calvavio.ErcCoreServer.Hubs;
using Calvavio.ErcCoreServer.NodeRed;
using Calvavio.ErcCoreServer.Services;
using Calvavio.ErcLogics;
using Calvavio.Logging;
using Microsoft.AspNetCore.DataProtection;
using Serilog;

namespace Calvavio.ErcCoreServer;

/// <summary>
/// The ERC core server: REST controllers under "api/", the SignalR hub at "/EventHub", the device
/// modules and the logics (ErcCoreService), and the licence check (LicenseService).
/// Run: dotnet run --project 020_CalvavioErcCoreServer -- --urls http://127.0.0.1:5000
/// </summary>
public static class Program
{
    public static async Task Main(string[] args)
    {
        var app = CreateApp(args);
        await app.StartAsync();
        var licenseService = app.Services.GetRequiredService<LicenseService>();
        await licenseService.StartAsync();
        await app.WaitForShutdownAsync();
        await licenseService.StopAsync();
        await app.DisposeAsync();
        await Log.CloseAndFlushAsync();
    }

    /// <summary>
    /// Builds the web application with all core services. The core starts (box discovery, server
    /// discovery answer, saved configuration) once the web server listens.
    /// </summary>
    public static WebApplication CreateApp(string[] args)
    {
        // The application name names the assembly whose controllers are served, also when a test host builds the app.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ApplicationName = typeof(Program).Assembly.GetName().Name });

        string? storageBasePath = builder.Configuration["StorageBasePath"];
        BasicInfo.StorageBasePath = string.IsNullOrWhiteSpace(storageBasePath)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), BasicInfo.CompanyName)
            : Path.GetFullPath(storageBasePath);
        builder.Configuration["Logging:Directory"] ??= Path.Combine(BasicInfo.StorageBasePath, BasicInfo.LoggingDir, "Seq");
        Directory.CreateDirectory(Path.Combine(BasicInfo.StorageBasePath, BasicInfo.CoreConfigDir));
        Directory.CreateDirectory(builder.Configuration["Logging:Directory"]!);
        LoggerHelper.SetupLogger(builder.Configuration);
        builder.Host.UseSerilog();

        // The DTOs are not nullable-annotated: a property without "?" is not thereby required.
        builder.Services.AddControllersWithViews(options => options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true);
        builder.Services.AddSignalR();

        builder.Services.AddErcControlServices();
        builder.Services.AddSingleton<EventNotifier>();
        builder.Services.AddSingleton<IEventNotifier>(sp => sp.GetRequiredService<EventNotifier>());
        builder.Services.AddSingleton<IExternalServiceWebHub, ExternalServiceWebHub>();
        builder.Services.AddSingleton<IServerAddressesService, ServerAddressesService>();
        builder.Services.AddSingleton<MqttService>();
        builder.Services.AddSingleton<IMqttMessageRouter, MqttMessageRouter>();
        builder.Services.AddSingleton<ErcCoreService>();
        builder.Services.AddSingleton<LicenseService>();
        builder.Services.AddHttpClient<ILicenseSigningApiClient, LicenseSigningApiClient>(http => http.BaseAddress = new Uri((builder.Configuration["LicenseManager:ServerUrl"] ?? "").TrimEnd('/') + "/"));
        builder.Services.Configure<CloudAuthOptions>(builder.Configuration.GetSection("CloudAuth"));
        builder.Services.AddDataProtection().PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(BasicInfo.StorageBasePath, BasicInfo.CoreConfigDir, "DataProtectionKeys")));
        builder.Services.AddSingleton(sp => ActivatorUtilities.CreateInstance<CloudAuthService>(sp, sp.GetRequiredService<IHttpClientFactory>().CreateClient(nameof(CloudAuthService))));
        builder.Services.AddHostedService<CloudHeartbeatService>();
        builder.Services.AddSingleton<SettingsService>();
        builder.Services.AddSingleton<IQrCodeService, QrCodeService>();
        builder.Services.AddSingleton<ILogService, LogService>();
        builder.Services.AddSingleton<IModbusService, ModbusService>();
        builder.Services.AddSingleton<IHueService, HueService>();
        builder.Services.AddSingleton<IFileService, FileService>();
        builder.Services.AddSingleton<IExternalServiceWebService, ExternalServiceWebService>();
        // Same root as the logDirectory ErcCoreService passes to LogicMaster.StartLogics.
        builder.Services.AddSingleton(sp => new LogicLogFileStore(sp.GetRequiredService<ErcCoreService>().LogicLogDirectory));

        var app = builder.Build();
        // wwwroot: the hub client of the web pages (erchub.js).
        app.UseStaticFiles();
        app.MapControllers();
        app.MapControllerRoute("default", "{controller}/{action=Index}");
        app.MapHub<EventHub>("/EventHub");

        app.Services.GetRequiredService<IServerAddressesService>().StartAsync();
        var ercCore = app.Services.GetRequiredService<ErcCoreService>();
        app.Lifetime.ApplicationStarted.Register(() => ercCore.Start(new Uri(app.Urls.First()).Port));
        app.Lifetime.ApplicationStopping.Register(ercCore.Shutdown);
        return app;
    }
}
