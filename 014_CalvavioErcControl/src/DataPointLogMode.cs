/*
 * Chooses how a data point's value changes are recorded to history: on every change, never, or at
 * most once per interval.
 */
namespace Calvavio.ErcControl;

public enum DataPointLogMode
{
    // Record the value on every change (gapless history; existing behavior)
    EveryChange,
    // Suppress recording (live value changes still propagate; only persistence is suppressed)
    Never,
    // Record at most once per configured interval (last value within an interval wins; change-only)
    Interval
}
