/*
 * A light pattern read from a pattern file: its frames, the frame rate they are played at and
 * whether it starts over at the end. FrameAt gives the frame shown a given time after the start.
 */
namespace Calvavio.ErcControl.DmxControl;

internal sealed record LightPattern(LightPatternFrame[] Frames, int FrameRate)
{
    public bool Loop { get; init; }

    public TimeSpan Duration => TimeSpan.FromSeconds(Frames.Length / (double)FrameRate);

    /// <summary>
    /// Null once a pattern that does not loop has played its last frame.
    /// </summary>
    public LightPatternFrame? FrameAt(TimeSpan elapsed, bool loop)
    {
        if (Frames.Length == 0)
            return null;
        var index = (long)(elapsed.TotalSeconds * FrameRate);
        if (index >= Frames.Length && !loop)
            return null;
        return Frames[index % Frames.Length];
    }
}
