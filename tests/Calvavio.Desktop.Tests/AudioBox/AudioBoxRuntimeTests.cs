/*
 * Runs the audio box program in this process against a test core server and checks it from end to
 * end: discovery and identify over the box protocol, configuration, playback and the mute
 * override, plus two direct checks of the playback settings and the device status. The runtime and
 * the core meet on a UDP port that FreeUdpPort picks and both are given. Each step waits on the
 * box's status snapshot or on the core's API before the next step runs, because each later call
 * needs the state the earlier one reached. Playback is observed through the record file the card
 * writes, which Room.Lines reads.
 */
using System.Net;
using System.Net.Sockets;
using Calvavio.ErcAudioBox;
using Calvavio.ErcAudioBox.AudioCore;
using Calvavio.ErcAudioBox.Services;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcCoreWebClient;
using Calvavio.ErcPrimitives.Types;
using Calvavio.Tests.CoreServer;
using NAudio.Wave;

namespace Calvavio.Desktop.Tests.AudioBox;

/// <summary>
/// Tests in the CoreServer collection run one after another under xUnit, not in parallel with each
/// other.
/// </summary>
[Collection("CoreServer")]
public class AudioBoxRuntimeTests
{
    [Fact]
    public async Task TheCoreFindsTheBoxOverTheBoxProtocolAndConfiguresIt()
    {
        // One port serves both sides, the core's BoxSettings:Port and the runtime's --Box:Port, so
        // the box protocol can connect them.
        var boxPort = FreeUdpPort();
        await using var core = await CoreServerHost.StartAsync(new() { ["BoxSettings:Port"] = boxPort.ToString() });
        var folder = Directory.CreateTempSubdirectory("audiobox-").FullName;
        var status = new AudioBoxStatus(new PlaybackSettings());
        using var stop = new CancellationTokenSource();
        // RunAsync runs the box in this process and returns its exit code once stop is cancelled.
        // DetectionDelaySeconds=0 sets no delay before audio device detection, and logs and media
        // go to the temp folder.
        var runtime = Program.RunAsync([$"--Core:Url={core.BaseUrl}", "--DeviceId=Audio1", "--HardwareId=AB01", $"--Box:Port={boxPort}",
            "--AudioStartup:DetectionDelaySeconds=0", $"--Logging:Directory={folder}", $"--Media:Directory={Path.Combine(folder, "media")}"], status, stop.Token);

        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(status.Snapshot.OperationalState == "Connected"), "the connection to the core");
        await CoreServerHost.WaitUntilAsync(async () => (await core.Api.GetDiscoveredDevicesAsync()).Any(b => b.BoxId == "AB01" && b.DeviceType == nameof(DeviceType.CalvavioAudioBox)), "the box discovered");
        // Identify is addressed by hardware id AB01, the value passed with --HardwareId, and it
        // must show in the box's own status.
        await core.Api.IdentifyDeviceAsync("AB01");
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(status.Snapshot.IsIdentifying), "the identify shown");
        // The core ends the identify of the boxes whose status says they identify.
        await CoreServerHost.WaitUntilAsync(async () => (await core.Api.GetDiscoveredDevicesAsync()).Any(b => b.BoxId == "AB01" && b.IsIndicating), "the identify in the box's status");
        await core.Api.StopIdentifyDeviceAsync();
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(!status.Snapshot.IsIdentifying), "the identify ended");
        // The device entry pairs Audio1 with hardware AB01, matching the --DeviceId and
        // --HardwareId the runtime was started with.
        await core.Api.SetResourceConfigAsync(CoreServerHost.Xml(new ResourceConfiguration
        {
            Devices = [new CfgDevice { Id = "Audio1", Type = DeviceType.CalvavioAudioBox, HardwareId = "AB01" }]
        }));
        await core.Api.StartModulesAsync();
        // The core finds the registered box on the hub and sends it its configure request.
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(status.Snapshot.Configuration != "Niet geladen"), "the configure request");
        // Configured is the state reached after the modules start and before the logics run.
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(status.Snapshot.OperationalState == "Configured"), "the core's configured mode");

        await core.Api.SetLogicConfigAsync(CoreServerHost.Xml(new LogicConfiguration { Languages = ["English"] }));
        await core.Api.StartLogicsAsync();
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(status.Snapshot.OperationalState == "Operational"), "the core's active mode");

        // Cancelling stop ends RunAsync, and the test requires exit code 0 from that shutdown.
        stop.Cancel();
        Assert.Equal(0, await runtime);
    }

    [Fact]
    public async Task APlayCommandPlaysTheFileFromTheCoreOnThePlayersOutput()
    {
        // Room sets up the core, the box and the logics. When the room is disposed by await using,
        // it cancels the runtime and awaits it.
        await using var room = new Room();
        await room.StartAsync();
        await room.Hub.Invoke(ErcCoreHubFunctionNames.InvokeCommand, "MusicPlayer", nameof(CommandType.MediaPlay), new[] { DtoTypedAttribute.FromValue("MediaFile", "tone.wav") });
        // The card's record gets a tab-separated Play line naming the card and the file, with the
        // output last. The wait polls for it because playback starts asynchronously.
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(room.Lines().Contains("Play\tCard1\t0\ttone.wav\t1")), "the file playing on output 1");
    }

    [Fact]
    public async Task TheMuteOverrideSilencesAllButTheExceptedPlayers()
    {
        await using var room = new Room();
        await room.StartAsync();
        foreach (var player in new[] { "MusicPlayer", "AlarmPlayer" })
            await room.Hub.Invoke(ErcCoreHubFunctionNames.InvokeCommand, player, nameof(CommandType.MediaPlay), new[] { DtoTypedAttribute.FromValue("MediaFile", "tone.wav") });
        // Both players must be playing before the mute, so that the record can show which of them
        // the mute changes.
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(room.Lines().Count(l => l.StartsWith("Play\t")) == 2), "both players playing");

        // Activating the System.AudioMuteOverride task through the VisualTaskManager turns the
        // mute on.
        await room.Hub.Invoke(ErcCoreHubFunctionNames.EnqueueAction, "VisualTaskManager", nameof(ActionType.TaskActivate),
            new[] { DtoTypedAttribute.FromValue("TaskId", "System.AudioMuteOverride") });
        // A Volume line for the music's stream with 0 as its last field means the mute has reached
        // the card.
        await CoreServerHost.WaitUntilAsync(() => Task.FromResult(room.Lines().Contains("Volume\tCard1\t0\ttone.wav\t0")), "the music muted");
        // The 300 ms pause gives any Volume line for the Alarm time to reach the record before its
        // absence is checked.
        await Task.Delay(300);
        // A third field of 1 marks the Alarm's stream, and AudioMuteExcludedPlayers keeps that
        // player out of the mute.
        Assert.DoesNotContain(room.Lines(), l => l.StartsWith("Volume\tCard1\t1\t"));
    }

    /// <summary>
    /// The runtime on its card "Card1" (two outputs) serving a running room whose players Music and
    /// Alarm play on outputs 1 and 2; the Alarm's player is excepted from the audio mute; the
    /// operator microphone (the box's input "Mic" of device "Mic1") speaks to the Music player. The
    /// core holds a 20 s WAV "tone.wav" and a 1 s MP3 "tone.mp3" in the Audio files; the card
    /// records to a file. The tasks given to StartAsync join the room's logics.
    /// </summary>
    internal sealed class Room : IAsyncDisposable
    {
        /// <summary>
        /// Each Room picks its own free port when it is constructed.
        /// </summary>
        private readonly int _boxPort = FreeUdpPort();
        private readonly CancellationTokenSource _stop = new();
        /// <summary>
        /// The record file sits in a new temp folder, which also holds the runtime's logs and
        /// media.
        /// </summary>
        private readonly string _record = Path.Combine(Directory.CreateTempSubdirectory("audiobox-").FullName, "card.txt");
        private CoreServerHost? _core;
        private Task<int>? _runtime;

        /// <summary>
        /// This stays null until StartAsync has finished. The hub connects last, so tests only make
        /// calls on a room that is already operational.
        /// </summary>
        public TestHubConnector Hub { get; private set; } = null!;

        public CoreServerHost Core => _core!;

        /// <summary>
        /// The steps run in a fixed order: the core starts with the audio files, the box starts and
        /// is discovered, the resources are set and the modules started, then the logics, then the
        /// hub. Each wait checks the state the next step depends on.
        /// </summary>
        public async Task StartAsync(PlaybackProfile profile = PlaybackProfile.Stable, params CfgLogicComponent[] tasks)
        {
            var core = _core = await CoreServerHost.StartAsync(new() { ["BoxSettings:Port"] = _boxPort.ToString() });
            // At 8000 Hz, 16-bit mono is 16000 bytes a second, so 320000 zero bytes make 20 s of
            // silence. The writer is disposed before ToArray so that the WAV header holds the
            // final lengths.
            var wav = new MemoryStream();
            using (var writer = new WaveFileWriter(wav, new WaveFormat(8000, 16, 1)))
                writer.Write(new byte[320000], 0, 320000);
            await core.Api.FileUploadFileAsync("Audio", false, 0, 0, new FileParameter(new MemoryStream(wav.ToArray()), "tone.wav", "audio/wav"));
            // 40 silent MPEG-1 layer III frames (128 kbit/s, 44.1 kHz, mono): a header, then side information and data all zero.
            byte[] frame = [0xFF, 0xFB, 0x90, 0xC0, .. new byte[413]];
            // Each frame is 4 + 413 = 417 bytes, the frame length for that bit rate and sample
            // rate. 40 frames of 1152 samples at 44.1 kHz last about 1.04 s.
            await core.Api.FileUploadFileAsync("Audio", false, 0, 0, new FileParameter(new MemoryStream([.. Enumerable.Repeat(frame, 40).SelectMany(f => f)]), "tone.mp3", "audio/mpeg"));

            var settings = new PlaybackSettings();
            // The profile is saved before the status is built from these settings, so the runtime
            // starts with the chosen profile.
            settings.Save(profile);
            var status = new AudioBoxStatus(settings);
            var folder = Path.GetDirectoryName(_record)!;
            // --AudioCards=Card1:2 gives the runtime one card with two outputs, and RecordFile
            // makes the card write its record to _record.
            _runtime = Program.RunAsync([$"--Core:Url={core.BaseUrl}", "--DeviceId=Audio1", "--HardwareId=AB01", $"--Box:Port={_boxPort}", "--AudioStartup:DetectionDelaySeconds=0",
                "--AudioCards=Card1:2", $"--AudioOutput:RecordFile={_record}", $"--Logging:Directory={folder}",
                $"--Media:Directory={Path.Combine(folder, "media")}"], status, _stop.Token);
            await CoreServerHost.WaitUntilAsync(() => Task.FromResult(status.Snapshot.OperationalState == "Connected"), "the connection to the core");
            await CoreServerHost.WaitUntilAsync(async () => (await core.Api.GetDiscoveredDevicesAsync()).Any(b => b.BoxId == "AB01"), "the box discovered");

            await core.Api.SetResourceConfigAsync(CoreServerHost.Xml(new ResourceConfiguration
            {
                Devices = [new CfgDevice
                {
                    Id = "Audio1", Type = DeviceType.CalvavioAudioBox, HardwareId = "AB01",
                    AudioCards = [new CfgAudioCardSettings { AudioCardId = "Card1", MasterVolume = 100 }],
                    Channels = [Player(1, "Music"), Player(2, "Alarm"), new CfgDeviceChannel { Id = 3, Address = 3, ExternalObjectName = "Mic",
                        ResourceType = ResourceType.SmartObject, AudioInputSettings = new() { AudioInputDeviceId = "Mic1" } }]
                }],
                ExternalObjects = [new CfgExternalObject { Id = "MusicPlayer", DeviceId = "Audio1", ChannelId = 1, ObjectType = SmartObjectType.AudioPlayer },
                    new CfgExternalObject { Id = "AlarmPlayer", DeviceId = "Audio1", ChannelId = 2, ObjectType = SmartObjectType.AudioPlayer },
                    new CfgExternalObject { Id = "MicInput", DeviceId = "Audio1", ChannelId = 3, ObjectType = SmartObjectType.AudioInput }]
            }));
            await core.Api.StartModulesAsync();
            // Waits for the box's Configuration status value that follows the core's configure
            // request.
            await CoreServerHost.WaitUntilAsync(() => Task.FromResult(status.Snapshot.Configuration == "Gereed"), "the box configured");
            await core.Api.SetLogicConfigAsync(CoreServerHost.Xml(new LogicConfiguration
            {
                Languages = ["English"],
                LogicComponents = tasks,
                EmergencyOutputs = new() { AudioMuteExcludedPlayers = ["AlarmPlayer"], AudioMuteOverrideVisibility = new() },
                MicrophoneAudioInputId = "MicInput",
                MicrophoneDestinations = [new CfgMicrophoneDestination { Id = "ToMusic", Name = "Music", AudioPlayerChannel = "Music" }]
            }));
            await core.Api.StartLogicsAsync();
            await CoreServerHost.WaitUntilAsync(() => Task.FromResult(status.Snapshot.OperationalState == "Operational"), "the core's active mode");
            Hub = await core.ConnectAsync();
        }

        /// <summary>
        /// Id, Address and the output number all equal id, so player 1 plays on output 1 of Card1
        /// and player 2 on output 2.
        /// </summary>
        private static CfgDeviceChannel Player(int id, string name) => new()
        {
            Id = id, Address = id, ExternalObjectName = name, ResourceType = ResourceType.SmartObject,
            AudioOutputSettingsList = [new CfgAudioOutputSettings { AudioCardId = "Card1", AudioOutputs = [new CfgAudioOutputRouting { OutputNumber = id }] }]
        };

        /// <summary>The card's record so far (the card appends to it while this reads).</summary>
        public string[] Lines()
        {
            // Before the card has written anything there is no file, and that reads as no lines.
            if (!File.Exists(_record)) return [];
            // FileShare.ReadWrite lets this open the file while the card still holds it open for
            // writing.
            using var reader = new StreamReader(new FileStream(_record, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            // A record that ends in a newline yields a final empty entry. Callers match whole
            // lines, so that entry matches nothing they look for.
            return reader.ReadToEnd().Split(Environment.NewLine);
        }

        public async ValueTask DisposeAsync()
        {
            // Cancels first so the runtime ends, then checks its exit code, then disposes the hub
            // and lastly the core the runtime was talking to.
            _stop.Cancel();
            if (_runtime is not null) Assert.Equal(0, await _runtime);
            if (Hub is not null) await Hub.DisposeAsync();
            if (_core is not null) await _core.DisposeAsync();
        }
    }

    /// <summary>
    /// Binding to port 0 on loopback lets the OS pick a free UDP port. The probe closes on return,
    /// so the port is only known to be free at that moment, and it is then handed to both the core
    /// and the box.
    /// </summary>
    private static int FreeUdpPort()
    {
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    [Fact]
    public void TheChosenProfileIsStoredAndANumberNamesNoProfile()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("audiobox-").FullName, "playback-profile.json");
        // Save writes to the given path, and a new PlaybackSettings on that path reads Fast back.
        new PlaybackSettings(path).Save(PlaybackProfile.Fast);
        Assert.Equal(PlaybackProfile.Fast, new PlaybackSettings(path).Profile);

        // A JSON string that holds a number names no profile, so it reads as the default Stable.
        File.WriteAllText(path, "\"7\"");
        Assert.Equal(PlaybackProfile.Stable, new PlaybackSettings(path).Profile);
    }

    [Fact]
    public void AConfigurationOfOnlyAsioCardsStartsTheDetectedCard()
    {
        var status = new AudioBoxStatus(new PlaybackSettings());
        // The detected ASIO card, with 8 outputs, matches the only configured card by id, so that
        // device's status becomes starting.
        status.SetDetectedDevices([new() { Id = "ASIO1", IsAsio = true, OutputCount = 8 }]);
        status.ApplyDevices([new() { AudioCardId = "ASIO1", IsAsio = true }]);
        Assert.Equal("Starting…", Assert.Single(status.Snapshot.Devices).Status);
    }
}
