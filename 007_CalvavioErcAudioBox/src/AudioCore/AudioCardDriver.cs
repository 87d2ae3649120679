/*
 * Driver of one audio card: one output bus per card output, each with the card's master volume. The
 * card opens with the buffer length of the box's playback profile.
 * A clip routed to a bus plays on the card output (stubs/AudioCardOutput stands in for the card).
 */
using Calvavio.AudioCardOutput;
using NAudio.Wave;

namespace Calvavio.ErcAudioBox.AudioCore;

public sealed class AudioCardDriver(string audioCardId, int outputChannelCount, double masterVolume, string? recordFile, int bufferMilliseconds)
    : AudioDeviceDriver(audioCardId, outputChannelCount)
{
    private readonly Dictionary<int, OutputBus> _buses = [];
    private AudioCard? _card;

    public override void Initialize() => _card = new AudioCard(AudioCardId, OutputChannelCount, recordFile, bufferMilliseconds);

    public override OutputBus GetOrCreateOutputBus(int outputChannel)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(outputChannel);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(outputChannel, OutputChannelCount);
        lock (_buses)
        {
            if (!_buses.TryGetValue(outputChannel, out var bus))
                _buses[outputChannel] = bus = new OutputBus(outputChannel) { MixerHandle = outputChannel + 1, Volume = masterVolume };
            return bus;
        }
    }

    internal PlayingClip Play(OutputBus bus, string file, ISampleProvider samples, Func<float> volume) =>
        _card!.Play(bus.OutputChannel, file, samples, () => volume() * (float)bus.Volume);

    public override void Dispose() => _card?.Dispose();
}
