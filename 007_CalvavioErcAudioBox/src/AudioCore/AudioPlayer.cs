using Calvavio.AudioCardOutput;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Calvavio.ErcAudioBox.AudioCore;

/// <summary>
/// A configured player: plays one file at a time on all its routed outputs. Each output decodes the
/// file (WAV) to mono samples whose volume is the player's volume, or silence while the player is muted.
/// </summary>
public sealed class AudioPlayer(string name, IReadOnlyList<AudioOutputRouting> outputs, AudioOutputResolver resolver)
{
    private readonly object _gate = new();
    private readonly List<(PlayingClip Clip, VolumeSampleProvider Samples, WaveFileReader Reader)> _playing = [];
    private float _volume = 1;
    private bool _muted;

    public string Name => name;

    public void Play(string path, double? volume)
    {
        lock (_gate)
        {
            StopPlaying();
            if (volume is not null) _volume = (float)volume.Value;
            foreach (var output in outputs)
            {
                var reader = new WaveFileReader(path);
                var decoded = reader.ToSampleProvider();
                var samples = new VolumeSampleProvider(decoded.WaveFormat.Channels == 2 ? decoded.ToMono() : decoded) { Volume = Effective };
                _playing.Add((resolver.Play(output, Path.GetFileName(path), samples, () => samples.Volume), samples, reader));
            }
        }
    }

    public void SetVolume(double volume) => Apply(() => _volume = (float)volume);

    public void SetMuted(bool muted) => Apply(() => _muted = muted);

    public void Stop()
    {
        lock (_gate) StopPlaying();
    }

    private float Effective => _muted ? 0 : _volume;

    private void Apply(Action change)
    {
        lock (_gate)
        {
            change();
            foreach (var playing in _playing) playing.Samples.Volume = Effective;
        }
    }

    private void StopPlaying()
    {
        foreach (var playing in _playing)
        {
            playing.Clip.Stop();
            playing.Reader.Dispose();
        }
        _playing.Clear();
    }
}
