namespace Calvavio.ErcAudioBox.AudioCore;

/// <summary>How far ahead audio is prepared: a trade of latency against dropouts (see PlaybackProfiles).</summary>
public enum PlaybackProfile
{
    Fast,
    Balanced,
    Stable
}
