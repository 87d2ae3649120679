/*
 * Serves the core's requests to this audio box. Configure takes the box's audio set-up from the
 * core (cards, players with their output routing, audio inputs), starts a driver for each configured
 * card that this machine has with the buffer length of the saved playback profile, publishes the
 * box's audio capabilities under its hardware id and answers Configured. Commands play, pause, stop
 * or fade the volume of a player, under each name a room sends them by; the operator microphone's
 * commands route an audio input to a player's outputs. The media files come from the core and are
 * kept in the media folder. The audio mute override silences every player except the excepted ones.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using Calvavio.AudioCardOutput;
using Calvavio.CommandInterface.Dtos;
using Calvavio.CommandInterface.Types;
using Calvavio.ErcAudioBox.AudioCore;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcCoreWebClient;
using Serilog;

namespace Calvavio.ErcAudioBox.Services;

public sealed class ApiConnectionService(string deviceId, string hardwareId, AudioBoxStatus status, IReadOnlyList<AudioCardInfo> cards,
    string? recordFile, string mediaDirectory) : IDisposable
{
    private readonly object _gate = new();
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly SemaphoreSlim _requests = new(1, 1);
    private ErcCoreApi? _api;
    private bool _useReleasedConfig;
    private AudioCardDriver[] _drivers = [];
    private Dictionary<string, AudioPlayer> _players = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, string> _inputs = new(StringComparer.OrdinalIgnoreCase);
    private AudioPlayer[] _microphone = [];
    private CancellationTokenSource _microphoneDelay = new();
    private HashSet<string> _muteExceptions = new(StringComparer.OrdinalIgnoreCase);
    private bool _muted;

    public EventHubConnector? Connector { get; set; }

    public async Task HandleRequestAsync(DtoRequest request)
    {
        await _requests.WaitAsync();
        try
        {
            switch (request.RequestType)
            {
                case RequestType.Configure:
                    await ConfigureAsync(request.ServerInfo);
                    break;
                case RequestType.HeartBeatChallenge:
                    await RespondAsync(new DtoResponse { ResponseType = ResponseType.HeartBeatReply });
                    break;
                case RequestType.ExecuteCommand:
                    await ExecuteAsync(request.Command);
                    break;
                case RequestType.Reset:
                    Reset();
                    break;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Audio Box request {RequestType} failed", request.RequestType);
        }
        finally
        {
            _requests.Release();
        }
    }

    public void HandleAudioMuteOverride(EventHubConnector connector, bool muted)
    {
        lock (_gate) _muted = muted;
        ApplyMute();
    }

    public void HandleAudioMuteExceptions(EventHubConnector connector, string[] players)
    {
        lock (_gate) _muteExceptions = new HashSet<string>(players ?? [], StringComparer.OrdinalIgnoreCase);
        ApplyMute();
    }

    private async Task ConfigureAsync(DtoServerInfo serverInfo)
    {
        Reset();
        status.SetConfiguration("Laden…");
        var api = new ErcCoreApi(serverInfo.ApiUrl, _http);
        DtoAudioConfiguration configuration;
        try
        {
            configuration = await api.GetAudioConfigurationAsync(deviceId);
        }
        catch (Exception ex)
        {
            status.SetConfiguration("Mislukt");
            Log.Error(ex, "Could not load the audio configuration of {DeviceId} from the core", deviceId);
            return;
        }
        var profile = status.PlaybackSettings.Profile;
        Log.Information("Configuring audio with the {Profile} playback profile ({Ahead} ms ahead, ASIO {Asio} ms)", profile, profile.AheadMilliseconds(), profile.AsioMilliseconds());

        var cardSettings = configuration.AudioCardSettingsList ?? [];
        status.ApplyDevices(cardSettings);
        var drivers = new Dictionary<string, AudioCardDriver>();
        foreach (var settings in cardSettings)
        {
            var id = CardId(settings.AudioCardId);
            var card = cards.FirstOrDefault(c => c.Id == id && c.IsAsio == settings.IsAsio);
            if (card is null || drivers.ContainsKey(id)) continue;
            var driver = new AudioCardDriver(id, card.OutputCount, settings.MasterVolume, recordFile,
                card.IsAsio ? profile.AsioMilliseconds() : profile.AheadMilliseconds());
            driver.Initialize();
            drivers[id] = driver;
            status.SetDeviceState(settings.AudioCardId, $"Active · {card.OutputCount} outputs");
        }
        var resolver = new AudioOutputResolver(drivers);
        var players = (configuration.AudioPlayers ?? []).ToDictionary(p => p.Name, p => new AudioPlayer(p.Name,
            (p.AudioOutputs ?? []).Where(o => resolver.HasCard(CardId(o.AudioCardId)))
                .Select(o => new AudioOutputRouting(CardId(o.AudioCardId), o.OutputNumber - 1, o.Mode)).ToArray(), resolver),
            StringComparer.OrdinalIgnoreCase);

        lock (_gate)
        {
            _api = api;
            _useReleasedConfig = serverInfo.UseReleasedConfig;
            _drivers = [.. drivers.Values];
            _players = players;
            _inputs = (configuration.AudioInputs ?? []).ToDictionary(i => i.Name, i => i.AudioInputDeviceId, StringComparer.OrdinalIgnoreCase);
        }
        ApplyMute();
        status.SetConfiguration("Gereed");
        Log.Information("Audio configured: {Cards} card(s), {Players} player(s)", drivers.Count, players.Count);

        try
        {
            // Under the box's id, which the Designer asks by (the device's HardwareId).
            await api.PublishAudioCapabilitiesAsync(hardwareId, new DtoAudioCapabilities
            {
                OperatingSystem = RuntimeInformation.OSDescription,
                AudioCards = [.. cards.Select(c => new DtoAudioCard { AudioCardId = c.Id, AudioCardName = c.Id, IsAsio = c.IsAsio, OutputCount = c.OutputCount })],
                AudioInputDevices = []
            });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not publish the audio capabilities");
        }
        await RespondAsync(new DtoResponse { ResponseType = ResponseType.Configured });
    }

    private async Task ExecuteAsync(DtoCommand command)
    {
        var attributes = command.Attributes ?? [];
        double? volume = attributes.TryGetValue("Volume", out var text) &&
            double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;
        if (command.CommandType is "SimpleAudioOpenChannel" or "SimpleAudioPlayWithDelayedMicrophone" or "SimpleAudioCloseChannel")
        {
            await RouteMicrophoneAsync(command.CommandType, command.ControlName, attributes, volume);
            return;
        }
        AudioPlayer? player;
        lock (_gate) _players.TryGetValue(command.ControlName ?? "", out player);
        if (player is null)
        {
            Log.Warning("Command {CommandType} for unknown player {Player}", command.CommandType, command.ControlName);
            return;
        }
        var fade = attributes.TryGetValue("Duration", out var duration) && duration.TryToObject(DataType.TimeSpan, out var time) ? (TimeSpan)time! : TimeSpan.Zero;
        switch (command.CommandType)
        {
            // The Designer's effects send PlayMedia, its test panel StartMedia, the scripts Media; VideoStart with no file goes on from a pause.
            case "Media" or "PlayMedia" or "MediaPlay" or "ExternalObjectAudioPlay" or "StartMedia" or "VideoStart" when attributes.ContainsKey("MediaFile"):
                player.Play(await GetMediaFileAsync(attributes["MediaFile"]), volume);
                break;
            case "VideoStart":
                player.Resume();
                break;
            case "VideoPause":
                player.Pause();
                break;
            case "ShowHint" when !string.IsNullOrEmpty(attributes.GetValueOrDefault("HintAudioFile")):
                player.Play(await GetMediaFileAsync(attributes["HintAudioFile"]), volume);
                break;
            // A text, image or video hint has nothing to play here.
            case "ShowHint":
                break;
            // The Designer's StopMedia and script stopMedia with a Volume fade to it over their Duration, then stop.
            case "Stop" or "MediaStop" or "AudioPlayerStop" or "ExternalObjectAudioStop" or "Hide" or "StopMedia" or "VideoStop" when volume is not null:
                player.Stop(volume.Value, fade);
                break;
            case "Stop" or "MediaStop" or "AudioPlayerStop" or "ExternalObjectAudioStop" or "Hide" or "StopMedia" or "VideoStop":
                player.Stop();
                break;
            // The Designer's FadeVolume and script fadeVolume (Volume) send the Volume with its Duration.
            case "AudioPlayerVolume" or "Volume" or "FadeVolume" when volume is not null:
                player.SetVolume(volume.Value, fade);
                break;
            // The Designer's effect fades the player out (to a Volume, where one is given).
            case "AudioFade":
                player.SetVolume(volume ?? 0, fade);
                break;
            default:
                Log.Warning("Command {CommandType} is not supported by the Audio Box", command.CommandType);
                break;
        }
    }

    /// <summary>
    /// The operator microphone's commands name the box's audio input and, to open, the destination
    /// player (AudioPlayerChannel): the input plays on the player's outputs (at the Volume where one is
    /// given), after the start sound (MediaFile) and its delay (MicrophoneOpenDelay, milliseconds) where
    /// one is given, until closed.
    /// </summary>
    private async Task RouteMicrophoneAsync(string commandType, string? input, IReadOnlyDictionary<string, string> attributes, double? volume)
    {
        AudioPlayer? destination;
        string? device;
        AudioPlayer[] open;
        CancellationTokenSource delay;
        lock (_gate)
        {
            (open, delay) = (_microphone, _microphoneDelay);
            (_microphone, _microphoneDelay) = ([], new());
            _players.TryGetValue(attributes.GetValueOrDefault("AudioPlayerChannel") ?? "", out destination);
            _inputs.TryGetValue(input ?? "", out device);
        }
        delay.Cancel();
        foreach (var route in open) route.Stop();
        if (commandType == "SimpleAudioCloseChannel") return;
        if (destination is null || device is null)
        {
            Log.Warning("Microphone {Input} cannot be routed to player {Player}", input, attributes.GetValueOrDefault("AudioPlayerChannel"));
            return;
        }
        var microphone = destination.OnSameOutputs(device);
        if (commandType == "SimpleAudioOpenChannel")
        {
            microphone.PlayInput(device, volume);
            lock (_gate) _microphone = [microphone];
            return;
        }
        var sound = destination.OnSameOutputs(device);
        sound.Play(await GetMediaFileAsync(attributes["MediaFile"]), null);
        CancellationTokenSource opening;
        lock (_gate) (_microphone, opening) = ([sound, microphone], _microphoneDelay);
        var milliseconds = int.TryParse(attributes.GetValueOrDefault("MicrophoneOpenDelay"), CultureInfo.InvariantCulture, out var value) ? value : 0;
        _ = Task.Delay(milliseconds, opening.Token).ContinueWith(_ => microphone.PlayInput(device, volume), opening.Token, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
    }

    /// <summary>The file from the core, kept in the media folder; a "[Language]" prefix is dropped.</summary>
    private async Task<string> GetMediaFileAsync(string mediaFile)
    {
        var name = Path.GetFileName(mediaFile.StartsWith('[') && mediaFile.Contains(']') ? mediaFile[(mediaFile.IndexOf(']') + 1)..] : mediaFile);
        var path = Path.Combine(mediaDirectory, name);
        if (!File.Exists(path))
        {
            ErcCoreApi api;
            bool released;
            lock (_gate) (api, released) = (_api!, _useReleasedConfig);
            var content = await api.FileGetFileAsync("Audio", released, name);
            Directory.CreateDirectory(mediaDirectory);
            await File.WriteAllBytesAsync(path, content);
        }
        return path;
    }

    private void ApplyMute()
    {
        lock (_gate)
        {
            foreach (var player in _players.Values) player.SetMuted(_muted && !_muteExceptions.Contains(player.Name));
        }
    }

    private void Reset()
    {
        AudioCardDriver[] drivers;
        AudioPlayer[] players;
        lock (_gate)
        {
            (drivers, players) = (_drivers, [.. _players.Values, .. _microphone]);
            _microphoneDelay.Cancel();
            _microphone = [];
            _drivers = [];
            _players = new(StringComparer.OrdinalIgnoreCase);
        }
        foreach (var player in players) player.Stop();
        foreach (var driver in drivers) driver.Dispose();
        if (drivers.Length > 0 || players.Length > 0)
        {
            status.ResetDevices();
            status.SetConfiguration("Niet geladen");
        }
        // Files of an earlier configuration may have changed on the core.
        if (Directory.Exists(mediaDirectory))
            foreach (var file in Directory.GetFiles(mediaDirectory)) File.Delete(file);
    }

    private Task RespondAsync(DtoResponse response) => Connector?.HandleExternalResponseAsync(response) ?? Task.CompletedTask;

    private static string CardId(string? audioCardId) => audioCardId ?? AudioCard.DefaultWindowsAudioDevice;

    public void Dispose()
    {
        Reset();
        _http.Dispose();
    }
}
