using System.Diagnostics;
using Calvavio.AudioCardOutput;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using NLayer;

namespace Calvavio.ErcAudioBox.AudioCore;

/// <summary>
/// A configured player: plays one file at a time on all its routed outputs. Each output decodes the
/// file (WAV, or MP3 through NLayer) to mono samples whose volume is the player's volume (fading to
/// a new one over a given time), or silence while the player is muted. A paused clip goes on from
/// where it was.
/// </summary>
public sealed class AudioPlayer(string name, IReadOnlyList<AudioOutputRouting> outputs, AudioOutputResolver resolver)
{
    private readonly object _gate = new();
    private readonly List<Track> _playing = [];
    private float _from = 1, _volume = 1;
    private long _fadeStart;
    private TimeSpan _fade;
    private bool _muted;
    private float? _beforeStop;

    public string Name => name;

    public void Play(string path, double? volume) => Play(Path.GetFileName(path), () =>
    {
        if (Path.GetExtension(path).Equals(".mp3", StringComparison.OrdinalIgnoreCase))
        {
            var mp3 = new MpegFile(path);
            return (new Mp3Samples(mp3), mp3);
        }
        var reader = new WaveFileReader(path);
        return (reader.ToSampleProvider(), reader);
    }, volume);

    /// <summary>Routes an audio input of this machine (the operator's microphone) to the player's outputs.</summary>
    public void PlayInput(string audioInputDeviceId, double? volume) => Play(audioInputDeviceId, () => (AudioCard.OpenInput(audioInputDeviceId), null), volume);

    /// <summary>Another player on the same outputs (the microphone's route to this player's outputs).</summary>
    public AudioPlayer OnSameOutputs(string routeName) => new(routeName, outputs, resolver);

    private void Play(string file, Func<(ISampleProvider Samples, IDisposable? Source)> open, double? volume)
    {
        lock (_gate)
        {
            StopPlaying();
            if (volume is not null) SetVolume(volume.Value);
            foreach (var output in outputs)
            {
                var (decoded, source) = open();
                var track = new Track(output, file, new VolumeSampleProvider(decoded.WaveFormat.Channels == 2 ? decoded.ToMono() : decoded), source);
                _playing.Add(track);
                Start(track);
            }
        }
    }

    public void Pause()
    {
        lock (_gate)
            foreach (var track in _playing)
            {
                track.Clip?.Stop();
                track.Clip = null;
            }
    }

    public void Resume()
    {
        lock (_gate)
            foreach (var track in _playing.Where(t => t.Clip is null)) Start(track);
    }

    /// <summary>Goes from the volume of this moment to the given one over the fade time (none: at once).</summary>
    public void SetVolume(double volume, TimeSpan fade = default)
    {
        lock (_gate) (_from, _volume, _fadeStart, _fade) = (Level, (float)volume, Stopwatch.GetTimestamp(), fade);
    }

    public void SetMuted(bool muted)
    {
        lock (_gate) _muted = muted;
    }

    public void Stop()
    {
        lock (_gate) StopPlaying();
    }

    /// <summary>
    /// Fades to the given volume, then stops the clip of this moment. The fade is that clip's: once it
    /// stops (at the fade's end, or as a clip is started meanwhile), the player has its volume of before the stop.
    /// </summary>
    public void Stop(double volume, TimeSpan fade)
    {
        Track[] fading;
        lock (_gate)
        {
            _beforeStop ??= _volume;
            SetVolume(volume, fade);
            fading = [.. _playing];
        }
        _ = Task.Delay(fade).ContinueWith(_ => { lock (_gate) if (fading.Length > 0 && fading.All(_playing.Contains)) StopPlaying(); }, TaskScheduler.Default);
    }

    private float Level
    {
        get
        {
            var elapsed = Stopwatch.GetElapsedTime(_fadeStart);
            return elapsed >= _fade ? _volume : _from + (_volume - _from) * (float)(elapsed / _fade);
        }
    }

    // The card reads the volume before each block it takes, so the samples follow a fade as it goes.
    private void Start(Track track) =>
        track.Clip = resolver.Play(track.Output, track.File, track.Samples, () => track.Samples.Volume = _muted ? 0 : Level);

    private void StopPlaying()
    {
        foreach (var track in _playing)
        {
            track.Clip?.Stop();
            track.Source?.Dispose();
        }
        _playing.Clear();
        if (_beforeStop is { } before) SetVolume(before);
        _beforeStop = null;
    }

    private sealed class Track(AudioOutputRouting output, string file, VolumeSampleProvider samples, IDisposable? source)
    {
        public AudioOutputRouting Output => output;
        public string File => file;
        public VolumeSampleProvider Samples => samples;
        public IDisposable? Source => source;
        public PlayingClip? Clip { get; set; }
    }

    private sealed class Mp3Samples(MpegFile file) : SampleProviderBase(file.SampleRate, file.Channels)
    {
        public override int Read(float[] buffer, int offset, int count) => file.ReadSamples(buffer, offset, count);
    }
}
