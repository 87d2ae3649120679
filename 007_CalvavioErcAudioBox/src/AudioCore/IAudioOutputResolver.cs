using System;

namespace Calvavio.ErcAudioBox.AudioCore;

/// <summary>
/// Resolves output buses for audio card channels.
/// </summary>
public interface IAudioOutputResolver
{
#pragma warning disable IDE0060 // Remove unused parameter
    OutputBus ResolveOutputBus(string audioCardId, int outputChannelIndex);

    void SynchronizeOutputs(System.Collections.Generic.IEnumerable<string> audioCardIds, Action action) => action();
#pragma warning restore IDE0060 // Remove unused parameter
}
