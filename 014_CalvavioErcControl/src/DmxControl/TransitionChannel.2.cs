/*
 * Fades one channel's value linearly from its last value to a target over a duration. The target
 * is either a 0..1 value or a 0..255 byte value. Set calls record the start point and time, and
 * UpdateValue, called by the owner, computes the current point.
 */
using System;
using System.Diagnostics;

namespace Calvavio.ErcControl.DmxControl;

internal class TransitionChannel
{
    public bool UsesByteValue => _usesByteValue;

    /// <summary>
    /// Non-null only in byte mode once no fade is running, so it is the exact byte the channel has
    /// reached.
    /// </summary>
    public int? ExactByteTarget => _usesByteValue && !_fadingActive ? (int)_toValue : null;

    /// <summary>
    /// In byte mode the stored value is scaled back to 0..1, so 255 reads as 1.0.
    /// </summary>
    public double CurrentValue => _usesByteValue ? _lastValue / 255 : _lastValue;

    /// <summary>
    /// With _fadingActive false, no division by a zero _transitionTime happens. Once elapsed time
    /// reaches the duration, the fade ends exactly on the target.
    /// </summary>
    public void UpdateValue()
    {
        double result;

        if (!_fadingActive)
        {
            result = _toValue;
        }
        else
        {
            var elapsedTime = Stopwatch.GetElapsedTime(_transitionStartTimestamp);
            var deltaTime = (double)elapsedTime.Ticks / _transitionTime.Ticks;
            
            if (deltaTime < 1.0)
            {
                result = _fromValue + (_toValue - _fromValue) * deltaTime;
            }
            else
            {
                _fadingActive = false;
                result = _toValue;
            }
        }

        _lastValue = result;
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

    /// <summary>
    /// Converts the start point into the new mode: from 0..1 with value 0.5 to byte mode gives
    /// 127.5. A fade to 128 over 2 s is at 127.75 after 1 s. A zero duration or equal ends set the
    /// value at once.
    /// </summary>
    private void SetTarget(double value, TimeSpan duration, bool usesByteValue)
    {
        _fromValue = usesByteValue
            ? _usesByteValue ? _lastValue : Math.Clamp(CurrentValue, 0, 1) * 255
            : CurrentValue;
        _usesByteValue = usesByteValue;
        _toValue = value;
        _transitionStartTimestamp = Stopwatch.GetTimestamp();
        _transitionTime = duration;
        _fadingActive = _transitionTime > TimeSpan.Zero && _fromValue != _toValue;
        
        UpdateValue();
    }
        
    private double _fromValue;
    private double _toValue;
    private double _lastValue;
    private long _transitionStartTimestamp;
    private TimeSpan _transitionTime = TimeSpan.Zero;
    private bool _fadingActive;
    private bool _usesByteValue;
}
