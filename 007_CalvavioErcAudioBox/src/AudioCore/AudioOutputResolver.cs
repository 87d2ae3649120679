using Calvavio.AudioCardOutput;
using NAudio.Wave;

namespace Calvavio.ErcAudioBox.AudioCore;

/// <summary>Finds the output bus of a card output among the configured card drivers and plays clips on it.</summary>
public sealed class AudioOutputResolver(IReadOnlyDictionary<string, AudioCardDriver> drivers) : IAudioOutputResolver
{
    public bool HasCard(string audioCardId) => drivers.ContainsKey(audioCardId);

    public OutputBus ResolveOutputBus(string audioCardId, int outputChannelIndex) =>
        drivers[audioCardId].GetOrCreateOutputBus(outputChannelIndex);

    internal PlayingClip Play(AudioOutputRouting routing, string file, ISampleProvider samples, Func<float> volume) =>
        drivers[routing.AudioCardId].Play(ResolveOutputBus(routing.AudioCardId, routing.ChannelIndex), file, samples, volume);
}
