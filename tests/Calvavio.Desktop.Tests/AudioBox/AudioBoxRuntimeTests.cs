using Calvavio.DeviceStandIns;
using Calvavio.ErcAudioBox;
using Calvavio.ErcAudioBox.AudioCore;
using Calvavio.ErcAudioBox.Services;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcPrimitives.Types;
using Calvavio.Tests.CoreServer;

namespace Calvavio.Desktop.Tests.AudioBox;

[Collection("CoreServer")]
public class AudioBoxRuntimeTests
{
    [Fact]
    public async Task TheRuntimeRegistersAnswersTheCoreAndFollowsItsMode()
    {
        // The box's presence in the box protocol (UDP) is the stand-in; the runtime is the box's hub side.
        using var box = new ErcBoxStandIn("AB01", (byte)DeviceType.CalvavioAudioBox);
        await using var core = await CoreServerHost.StartAsync(new() { ["BoxSettings:Port"] = box.Port.ToString() });
        var folder = Directory.CreateTempSubdirectory("audiobox-").FullName;
        var status = new AudioBoxStatus(new PlaybackSettings());
        using var stop = new CancellationTokenSource();
        var runtime = Program.RunAsync([$"--Core:Url={core.BaseUrl}", "--DeviceId=Audio1", "--AudioStartup:DetectionDelaySeconds=0",
            $"--Logging:Directory={folder}", $"--Media:Directory={Path.Combine(folder, "media")}"], status, stop.Token);

        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(status.Snapshot.OperationalState == "Connected"), "the connection to the core");
        await core.Api.SetResourceConfigAsync(CoreServerHost.Xml(new ResourceConfiguration
        {
            Devices = [new CfgDevice { Id = "Audio1", Type = DeviceType.CalvavioAudioBox, HardwareId = "AB01" }]
        }));
        await core.Api.StartModulesAsync();
        // The core finds the registered box on the hub and sends it its configure request.
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(status.Snapshot.Configuration != "Niet geladen"), "the configure request");
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(status.Snapshot.OperationalState == "Configured"), "the core's configured mode");

        await core.Api.SetLogicConfigAsync(CoreServerHost.Xml(new LogicConfiguration { Languages = ["English"] }));
        await core.Api.StartLogicsAsync();
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(status.Snapshot.OperationalState == "Operational"), "the core's active mode");

        stop.Cancel();
        Assert.Equal(0, await runtime);
    }

    [Fact]
    public void TheChosenProfileIsStoredAndANumberNamesNoProfile()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("audiobox-").FullName, "playback-profile.json");
        new PlaybackSettings(path).Save(PlaybackProfile.Fast);
        Assert.Equal(PlaybackProfile.Fast, new PlaybackSettings(path).Profile);

        File.WriteAllText(path, "\"7\"");
        Assert.Equal(PlaybackProfile.Stable, new PlaybackSettings(path).Profile);
    }
}
