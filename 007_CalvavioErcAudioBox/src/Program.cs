/*
 * The Audio Box runtime. Settings come from appsettings.json beside the program, the environment
 * and "--Key=value" arguments: Core:Url (the core's base address), DeviceId (this box's device id in
 * the room project, by default the computer name), HardwareId (the id the core finds the box by over
 * the box protocol, by default the computer name), Box:Port (UDP port of the box protocol, 50100),
 * AudioCards (the cards of this machine for the card stand-in, "Id:outputs[:asio];..."),
 * AudioOutput:RecordFile (where the card stand-in records what it plays), Media:Directory and
 * AudioStartup:DetectionDelaySeconds.
 */
using Calvavio.AudioCardOutput;
using Calvavio.ErcAudioBox.Models;
using Calvavio.ErcAudioBox.Services;
using Calvavio.ErcCoreWebClient;
using Calvavio.ErcPrimitives.Types;
using Calvavio.ExternalUdpInterface;
using Calvavio.Logging;
using Microsoft.Extensions.Configuration;
using Serilog;

namespace Calvavio.ErcAudioBox;

public static class Program
{
    /// <summary>
    /// --diagnostics-only prints the audio cards found and ends; --watchdog and the --audio-* modes
    /// run the runtime without the tray until Ctrl+C.
    /// </summary>
    public static async Task<int> RunAsync(string[] args)
    {
        if (args.Contains("--diagnostics-only", StringComparer.OrdinalIgnoreCase))
        {
            foreach (var card in AudioCard.Detect(LoadConfiguration(args)["AudioCards"]))
                Console.WriteLine($"{card.Id}\t{(card.IsAsio ? "ASIO" : "Windows audio")}\t{card.OutputCount} outputs");
            return 0;
        }
        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        return await RunAsync(args, new AudioBoxStatus(), stop.Token);
    }

    /// <summary>Connects to the core and serves it as an external service until the token is cancelled (0 = clean stop).</summary>
    public static async Task<int> RunAsync(string[] args, AudioBoxStatus status, CancellationToken token)
    {
        var configuration = LoadConfiguration(args);
        LoggerHelper.SetupLogger(configuration);
        Log.Logger = new LoggerConfiguration().WriteTo.Logger(Log.Logger).WriteTo.Sink(status).CreateLogger();
        try
        {
            var deviceId = configuration["DeviceId"] ?? Environment.MachineName;
            var hardwareId = configuration["HardwareId"] ?? Environment.MachineName;
            var coreUrl = configuration["Core:Url"] ?? "http://127.0.0.1:5000/";
            if (!coreUrl.EndsWith('/')) coreUrl += "/";
            var core = new Uri(coreUrl);
            status.SetIdentity(deviceId);
            status.SetCore(core.Host, core.Port);

            await AudioStartup.WaitForDetectionAsync(configuration, token);
            var cards = AudioCard.Detect(configuration["AudioCards"]);
            status.SetDetectedDevices(cards.Select(c => new AudioCardModel { Id = c.Id, IsAsio = c.IsAsio, OutputCount = c.OutputCount }));

            // The core finds the box over the box protocol and builds its driver for it; the driver then serves the box over the hub.
            using var endpoint = new BoxUdpEndpoint(int.Parse(configuration["Box:Port"] ?? "50100"), DeviceType.CalvavioAudioBox, hardwareId);
            endpoint.IdentifyRequested += on => { if (on) status.Identify("Identify"); else status.StopIdentify(); };
            var udp = endpoint.RunAsync(token);
            using var service = new ApiConnectionService(deviceId, hardwareId, status, cards, configuration["AudioOutput:RecordFile"],
                configuration["Media:Directory"] ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Calvavio", "AudioBox", "Media"));
            var connector = new EventHubConnector(service, deviceId, coreUrl + "EventHub", status);
            service.Connector = connector;
            connector.OnConnectionStateChanged += async e =>
            {
                status.SetConnection(e.ConnectionState == HubConnectionState.Connected);
                status.SetControl(e.ConnectionState switch
                {
                    HubConnectionState.Connected => "Verbonden",
                    HubConnectionState.Disconnected => "Verbinding verbroken",
                    _ => "Verbinding maken…"
                });
                if (e.ConnectionState == HubConnectionState.Connected)
                {
                    await connector.JoinGroupExternalServicesAsync();
                    await connector.RegisterExternalServiceAsync();
                    await connector.SubscribeCoreStatusAsync();
                }
            };

            status.SetControl("Verbinding maken…");
            await connector.StartWhenReachableAsync(token);
            try
            {
                await Task.Delay(Timeout.Infinite, token);
            }
            catch (OperationCanceledException)
            {
            }
            await connector.StopAsync();
            await udp;
            return 0;
        }
        catch (OperationCanceledException)
        {
            return 0;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Audio Box runtime stopped");
            return 1;
        }
    }

    private static IConfiguration LoadConfiguration(string[] args) => new ConfigurationBuilder()
        .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), optional: true)
        .AddEnvironmentVariables("ERCAUDIOBOX_")
        .AddCommandLine([.. args.Where(a => a.Contains('='))])
        .Build();
}
