using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcMediaBox;
using Calvavio.ErcMediaBox.Services;
using Calvavio.ErcPrimitives.Types;
using Calvavio.Tests.CoreServer;

namespace Calvavio.Desktop.Tests.MediaBox;

[Collection("CoreServer")]
public class MediaBoxRuntimeTests
{
    [Fact]
    public async Task TheRuntimeFollowsTheCoreAndShowsTheMediaPageWhileConfigured()
    {
        int boxPort;
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            boxPort = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        await using var core = await CoreServerHost.StartAsync(new() { ["BoxSettings:Port"] = boxPort.ToString() });
        var folder = Directory.CreateTempSubdirectory("mediabox-").FullName;
        var record = Path.Combine(folder, "browser.txt");
        var status = new MediaBoxStatus();
        using var stop = new CancellationTokenSource();
        // The "browser" records its process id and url, then stays open.
        var runtime = Program.RunAsync([$"--Core:Url={core.BaseUrl}", $"--Box:Port={boxPort}", "--HardwareId=MB01",
            "--Media:Url=http://{host}:{port}/media/{id}", "--Browser:Program=/bin/sh",
            $"--Browser:Arguments=-c \"echo $$ {{url}} >> {record}; exec sleep 60\"", $"--Logging:Directory={folder}"], status, stop.Token);
        string[] Opened() => File.Exists(record) ? File.ReadAllLines(record) : [];

        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(status.Snapshot.OperationalState == "Connected"), "the connection to the core");
        // Ten of the core's discovery rounds (every 100 ms here) for it to find the box.
        await Task.Delay(1000);
        await core.Api.SetResourceConfigAsync(CoreServerHost.Xml(new ResourceConfiguration
        {
            Devices = [new CfgDevice { Id = "Media1", Type = DeviceType.CalvavioMediaBox, HardwareId = "MB01" }]
        }));
        await core.Api.StartModulesAsync();
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(Opened().Length > 0 && status.Snapshot.HasConfiguration), "the browser opened");
        var opened = Assert.Single(Opened()).Split(' ');
        // The core's host name and the box's numeric id come from the core's description.
        Assert.Matches($"^http://{Environment.MachineName[..Math.Min(15, Environment.MachineName.Length)]}:{new Uri(core.BaseUrl).Port}/media/[0-9]+$", opened[1]);
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(status.Snapshot.OperationalState == "Configured"), "the core's configured mode");

        // The core repeats its description while the box is in its project: the same request is a duplicate.
        await Task.Delay(1000);
        Assert.Single(Opened());

        await core.Api.StopModulesAsync();
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(!status.Snapshot.HasConfiguration), "the unconfigure");
        Assert.Throws<ArgumentException>(() => Process.GetProcessById(int.Parse(opened[0])));

        stop.Cancel();
        Assert.Equal(0, await runtime);
    }
}
