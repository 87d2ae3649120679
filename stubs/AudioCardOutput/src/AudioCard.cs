/*
 * Stands in for the audio card outputs that the Audio Box plays on (ASIO cards and the Windows
 * audio device, reached in the shipped box through an audio engine library that is not served
 * here). Detect lists the cards named by a setting instead of asking the drivers, and OpenInput
 * gives silence for an audio input (a microphone). A card opens with the buffer length the box asks
 * for and pulls one buffer of the samples of each clip it plays per buffer length, in real time, as
 * the card's driver would. It writes its opening as "Open<TAB>card<TAB>buffer milliseconds" and each
 * start, volume change, end and stop as a line "Event<TAB>card<TAB>output<TAB>file<TAB>volume" to
 * its record file, so a run can read back what would have sounded.
 */
using System.Globalization;
using NAudio.Wave;

namespace Calvavio.AudioCardOutput;

public sealed record AudioCardInfo(string Id, int OutputCount, bool IsAsio);

public sealed class AudioCard : IDisposable
{
    public const string DefaultWindowsAudioDevice = "Default Windows Audio Device";

    private static readonly object RecordGate = new();
    private readonly string? _recordFile;
    private readonly List<PlayingClip> _clips = [];
    private readonly Timer _render;
    private readonly int _bufferMilliseconds;

    public AudioCard(string id, int outputCount, string? recordFile, int bufferMilliseconds)
    {
        Id = id;
        OutputCount = outputCount;
        _recordFile = recordFile;
        _bufferMilliseconds = bufferMilliseconds;
        Record(string.Join('\t', "Open", id, bufferMilliseconds.ToString(CultureInfo.InvariantCulture)));
        _render = new Timer(_ => Render(), null, bufferMilliseconds, bufferMilliseconds);
    }

    public string Id { get; }

    public int OutputCount { get; }

    /// <summary>
    /// The cards of this machine, from a list "Id:outputs[:asio];..." (null: the Windows audio
    /// device with two outputs).
    /// </summary>
    public static IReadOnlyList<AudioCardInfo> Detect(string? cards) => string.IsNullOrWhiteSpace(cards)
        ? [new AudioCardInfo(DefaultWindowsAudioDevice, 2, false)]
        : cards.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(card => card.Split(':'))
            .Select(parts => new AudioCardInfo(parts[0], parts.Length > 1 ? int.Parse(parts[1], CultureInfo.InvariantCulture) : 2,
                parts.Length > 2 && parts[2].Equals("asio", StringComparison.OrdinalIgnoreCase)))
            .ToArray();

    /// <summary>An audio input of this machine: silence, for as long as it is open.</summary>
    public static ISampleProvider OpenInput(string audioInputDeviceId) => new SilenceProvider(new WaveFormat(48000, 16, 1)).ToSampleProvider();

    /// <summary>Starts a clip on one output; volume is read while it plays.</summary>
    public PlayingClip Play(int outputChannel, string file, ISampleProvider samples, Func<float> volume)
    {
        if (outputChannel < 0 || outputChannel >= OutputCount)
            throw new ArgumentOutOfRangeException(nameof(outputChannel));
        var clip = new PlayingClip(this, outputChannel, file, samples, volume, _bufferMilliseconds);
        lock (_clips) _clips.Add(clip);
        Record("Play", clip, clip.Volume);
        return clip;
    }

    internal void Stop(PlayingClip clip)
    {
        bool removed;
        lock (_clips) removed = _clips.Remove(clip);
        if (removed) Record("Stop", clip, clip.Volume);
    }

    private void Render()
    {
        // Reading under the lock: once Stop has returned, the clip's samples are read no more.
        lock (_clips)
        {
            foreach (var clip in _clips.ToArray())
            {
                var volume = clip.ReadVolume();
                if (volume != clip.Volume)
                {
                    clip.Volume = volume;
                    Record("Volume", clip, volume);
                }
                if (!clip.RenderBlock())
                {
                    _clips.Remove(clip);
                    Record("End", clip, volume);
                }
            }
        }
    }

    private void Record(string what, PlayingClip clip, float volume) => Record(string.Join('\t', what, Id,
        clip.OutputChannel.ToString(CultureInfo.InvariantCulture), clip.File, volume.ToString("0.###", CultureInfo.InvariantCulture)));

    private void Record(string line)
    {
        if (_recordFile is null) return;
        lock (RecordGate) File.AppendAllText(_recordFile, line + Environment.NewLine);
    }

    public void Dispose()
    {
        _render.Dispose();
        PlayingClip[] clips;
        lock (_clips) clips = [.. _clips];
        foreach (var clip in clips) Stop(clip);
    }
}

/// <summary>A clip that a card plays on one output.</summary>
public sealed class PlayingClip
{
    private readonly AudioCard _card;
    private readonly ISampleProvider _samples;
    private readonly Func<float> _volume;
    private readonly float[] _block;

    internal PlayingClip(AudioCard card, int outputChannel, string file, ISampleProvider samples, Func<float> volume, int bufferMilliseconds)
    {
        _card = card;
        OutputChannel = outputChannel;
        File = file;
        _samples = samples;
        _volume = volume;
        Volume = volume();
        // One buffer of samples per render tick.
        _block = new float[Math.Max(1, samples.WaveFormat.SampleRate * bufferMilliseconds / 1000 * samples.WaveFormat.Channels)];
    }

    public int OutputChannel { get; }

    public string File { get; }

    internal float Volume { get; set; }

    internal float ReadVolume() => _volume();

    internal bool RenderBlock() => _samples.Read(_block.AsSpan()) > 0;

    public void Stop() => _card.Stop(this);
}
