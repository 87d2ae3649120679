/*
 * Computes which value an output shows at a given moment of a pulse preview; a pulse with a phase
 * shorter than 200 ms is shown as its steady value.
 */
using Calvavio.ErcBasics.Dtos;

namespace Calvavio.ErcDesigner.Helpers;

/// <summary>Evaluates the current value of an output pulse preview.</summary>
internal static class OutputPulsePreview
{
    private static readonly TimeSpan MinimumInterval = TimeSpan.FromMilliseconds(200);

    internal static bool CanAnimate(DtoOutputPulse? pulse) =>
        pulse is not null
        && pulse.HighDuration >= MinimumInterval
        && (!pulse.Repeating || pulse.LowDuration >= MinimumInterval);

    internal static int GetValue(int steadyValue, DtoOutputPulse? pulse, DateTime utcNow)
    {
        if (!CanAnimate(pulse))
        {
            return steadyValue;
        }

        // Time before the start counts as zero, so a pulse that has not started yet shows its high
        // phase.
        var elapsed = Math.Max(0, (utcNow - pulse!.StartedUtc).TotalMilliseconds);
        var high = pulse.HighDuration.TotalMilliseconds;
        if (!pulse.Repeating)
        {
            return elapsed < high ? pulse.PulseValue : steadyValue;
        }

        var low = pulse.LowDuration.TotalMilliseconds;
        if (high <= 0 || low <= 0)
        {
            return steadyValue;
        }
        // Repeating pulses alternate 1 and 0: with high 300 ms and low 200 ms, 1100 ms elapsed is
        // 100 ms into the 500 ms cycle, inside the high phase, so 1.
        return elapsed % (high + low) < high ? 1 : 0;
    }
}
