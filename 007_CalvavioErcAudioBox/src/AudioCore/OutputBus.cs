/*
 * Holds one output channel index, plus a mixer handle and a volume that defaults to 1.0.
 */
namespace Calvavio.ErcAudioBox.AudioCore;

/// <summary>
/// Represents an OutputBus.
/// </summary>
public sealed class OutputBus(int outputChannel)
{
    public int OutputChannel { get; } = outputChannel;

    internal int MixerHandle { get; set; }

    internal double Volume { get; set; } = 1.0;
}
