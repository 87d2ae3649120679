/*
 * The Media Box runtime. Settings come from appsettings.json beside the program, the environment
 * and "--Key=value" arguments: Core:Url (the core's hub base address, for its mode), Box:Port (UDP
 * port of the box protocol, 50100), HardwareId (by default the computer name), Media:Url (the page
 * the browser shows, with {host}, {port} and {id} for the core's host name, Media:Port and the
 * box's numeric id), Browser:Program and Browser:Arguments (the program started for the page, with
 * {url}).
 */
using System.Diagnostics;
using Calvavio.ErcMediaBox.Services;
using Calvavio.ErcPrimitives.Types;
using Calvavio.ExternalUdpInterface;
using Calvavio.Logging;
using Microsoft.Extensions.Configuration;
using Serilog;

namespace Calvavio.ErcMediaBox;

public static class Program
{
    public static async Task<int> RunAsync(string[] args, MediaBoxStatus status, CancellationToken token)
    {
        var configuration = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), optional: true)
            .AddEnvironmentVariables("ERCMEDIABOX_")
            .AddCommandLine([.. args.Where(a => a.Contains('='))])
            .Build();
        LoggerHelper.SetupLogger(configuration);
        Log.Logger = new LoggerConfiguration().WriteTo.Logger(Log.Logger).WriteTo.Sink(status).CreateLogger();
        var coreUrl = configuration["Core:Url"] ?? "http://127.0.0.1:5000/";
        if (!coreUrl.EndsWith('/')) coreUrl += "/";
        var hardwareId = configuration["HardwareId"] ?? Environment.MachineName;
        var mediaUrl = configuration["Media:Url"] ?? "http://{host}:{port}/ExternalServiceWeb?numId={id}";
        var mediaPort = configuration["Media:Port"] ?? new Uri(coreUrl).Port.ToString();
        var browserProgram = configuration["Browser:Program"] ?? "msedge.exe";
        // Nobody touches the box's screen: without the autoplay policy the page's media would not start.
        var browserArguments = configuration["Browser:Arguments"] ?? "--kiosk {url} --edge-kiosk-type=fullscreen --autoplay-policy=no-user-gesture-required";

        status.SetIdentity(hardwareId);
        status.SetDevices([], OperatingSystem.IsWindows());
        var transition = new ConfigurationTransition();
        var browser = new BrowserSession();
        Process? process = null;
        void Stop()
        {
            if (process is { HasExited: false }) { process.Kill(true); process.WaitForExit(); }
            process = null;
        }

        using var endpoint = new BoxUdpEndpoint(int.Parse(configuration["Box:Port"] ?? "50100"), DeviceType.CalvavioMediaBox, hardwareId);
        endpoint.IdentifyRequested += status.Identify;
        endpoint.ConfigureRequested += (numericId, host) =>
        {
            var request = $"{numericId}@{host}";
            var url = mediaUrl.Replace("{host}", host).Replace("{port}", mediaPort).Replace("{id}", numericId.ToString());
            void Open() => browser.Open(url, () => process is { HasExited: false }, Stop,
                // Through the shell, so that a browser not on PATH (msedge) is found.
                () => process = Process.Start(new ProcessStartInfo(browserProgram, browserArguments.Replace("{url}", url)) { UseShellExecute = true }));
            var acceptance = transition.Begin(request, out var generation);
            // The core repeats its description: the same request only restarts a browser that has ended.
            if (acceptance == ConfigurationAcceptance.Duplicate)
            {
                try { transition.Recover(generation, Open); }
                catch (Exception ex) { Log.Error(ex, "The browser could not be restarted for {Request}", request); }
            }
            if (acceptance != ConfigurationAcceptance.Accepted) return;
            try
            {
                transition.Commit(generation, request, Open);
                status.SetConfigured(transition.IsConfigured);
                Log.Information("Media Box configured by the core: {Url}", url);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "The browser could not be started for {Request}", request);
            }
            finally
            {
                transition.End();
            }
        };
        endpoint.UnconfigureRequested += () =>
        {
            transition.Invalidate();
            browser.Close(Stop);
            status.SetConfigured(false);
            Log.Information("Media Box unconfigured by the core");
        };

        var connector = new CoreStatusHubConnector(coreUrl + "EventHub", status);
        connector.OnConnectionStateChanged += e =>
        {
            status.SetConnection(e.ConnectionState == Calvavio.ErcCoreWebClient.HubConnectionState.Connected);
            return Task.CompletedTask;
        };
        try
        {
            var udp = endpoint.RunAsync(token);
            status.SetControl("Connecting");
            await connector.StartWhenReachableAsync(token);
            await udp;
            return 0;
        }
        catch (OperationCanceledException)
        {
            return 0;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Media Box runtime stopped");
            return 1;
        }
        finally
        {
            await connector.StopAsync();
            browser.Close(Stop);
        }
    }
}
