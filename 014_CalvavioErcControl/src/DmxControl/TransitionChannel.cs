/*
 * Holds one output channel's level and fades it linearly from its current level to a new target
 * over a given duration, timed with Stopwatch timestamps. SetValue and SetByteValue record the
 * start point and target through SetTarget. UpdateValue must be called repeatedly to move the
 * interpolated level into _lastValue, which CurrentValue reports. A channel works either in
 * fractions or in byte levels from 0 to 255, and changing mode rescales the start point so the
 * fade continues from the level currently shown.
 */
using Calvavio.Logging;
using System;
using System.Diagnostics;

namespace Calvavio.ErcControl.DmxControl;

internal class TransitionChannel
{
    private double _fromValue;
    private double _toValue;
    private double _lastValue;
    private TimeSpan _transitionTime = TimeSpan.Zero;
    private long _transitionStartTimestamp;
    private bool _fadingActive;
    private bool _usesByteValue;
    private bool _hasTarget;

    public bool UsesByteValue => _usesByteValue;

    /// <summary>
    /// Gives the exact byte only after a byte-mode fade has finished; during a fade or in fraction
    /// mode this is null.
    /// </summary>
    public int? ExactByteTarget => _usesByteValue && !_fadingActive ? (int)_toValue : null;

    public double CurrentValue => _usesByteValue ? _lastValue / 255d : _lastValue;

    /// <summary>
    /// Null until the first target has been set, so a channel that was never commanded reports no
    /// level.
    /// </summary>
    internal double? ReportedFraction => _hasTarget
        ? Math.Clamp(CurrentValue, 0, 1)
        : null;

    public void UpdateValue()
    {
        double currentValue;
        if (_fadingActive)
        {
            // Get the current in-between value considering elapsed time
            var elapsedRatio = Stopwatch.GetElapsedTime(_transitionStartTimestamp).Ticks / (double)_transitionTime.Ticks;
            // Fading is only active with a positive duration, so the ratio above never divides by
            // zero; once the duration has passed, the fade ends on the exact target.
            if (elapsedRatio < 1)
            {
                // Example: a byte fade from 0 to 200 that is half way through gives 0 + 200 * 0.5
                // = 100.
                currentValue = _fromValue + ((_toValue - _fromValue) * elapsedRatio);
            }
            else
            {
                _fadingActive = false;
                currentValue = _toValue;
            }
        }
        else
        {
            currentValue = _toValue;
        }

        _lastValue = currentValue;
    }

    public void SetValue(double value)
    {
        SetValue(value, TimeSpan.Zero);
    }

    public void SetValue(double value, TimeSpan duration)
    {
        SetTarget(value, duration, false);
    }

    public void SetByteValue(int value, TimeSpan duration)
    {
        if (value is < 0 or > 255)
        {
            throw new ArgumentOutOfRangeException(nameof(value));
        }

        SetTarget(value, duration, true);
    }

    private void SetTarget(double value, TimeSpan duration, bool usesByteValue)
    {
        _hasTarget = true;
        // Converts the start point into the units of the new target. For example, a fraction of
        // 0.5 that becomes a byte fade starts at 127.5, while a channel that stays in byte mode
        // keeps its raw level.
        _fromValue = usesByteValue
            ? _usesByteValue ? _lastValue : Math.Clamp(CurrentValue, 0, 1) * 255d
            : CurrentValue;
        _usesByteValue = usesByteValue;
        _toValue = value;
        _transitionStartTimestamp = Stopwatch.GetTimestamp();
        _transitionTime = duration;
        // A zero duration, or a target equal to the start, jumps straight to the target.
        _fadingActive = _transitionTime > TimeSpan.Zero && _fromValue != _toValue;
        // Updates _lastValue at once, so CurrentValue shows the new start or target before the
        // next tick.
        UpdateValue();
    }
}
