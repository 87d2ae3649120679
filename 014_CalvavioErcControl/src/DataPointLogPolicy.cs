/*
 * Pairs a logging mode with a minimum interval and offers ready-made policies for logging
 * change-driven data points.
 */
using System;

namespace Calvavio.ErcControl;

/// <summary>
/// Defines realtime logging behavior for change-driven datapoints.
/// </summary>
public readonly record struct DataPointLogPolicy(DataPointLogMode Mode, TimeSpan MinimumInterval)
{
    /// <summary>
    /// The all-default value: the mode whose underlying value is zero, and a zero interval.
    /// </summary>
    public static DataPointLogPolicy EveryChange => default;

    public static DataPointLogPolicy Never => new(DataPointLogMode.Never, TimeSpan.Zero);

    public static DataPointLogPolicy Interval(TimeSpan interval)
    {
        if (interval <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(interval));

        return new DataPointLogPolicy(DataPointLogMode.Interval, interval);
    }
}
