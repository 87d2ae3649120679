/*
 * Turns a target position and a duration into a queue of intermediate servo positions, which
 * DequeueSteps drains three at a time. Both methods lock the queue, and the last position drained
 * is where the next SetMotion starts.
 */
using System;
using System.Collections.Generic;
using Calvavio.ErcControl;

/// <summary>
/// Handles the motion simulation for a single servo channel.
/// </summary>
internal class ServoMotionModel
{
    private readonly Queue<int> _servoSteps = new();
    private int _currentPosition = 127; // Assume center position initially

    public DeviceChannel DeviceChannel { get; set; }
    public bool NeedsMotionToStart { get; set; } = false;
    public bool MotionPaused { get; set; } = false;

    public void SetMotion(double factor, TimeSpan duration)
    {
        lock (_servoSteps) // Ensure thread safety
        {
            _servoSteps.Clear();
            NeedsMotionToStart = true;
            // The factor maps onto 0–254. For example, 0.5 gives 127, and anything above 1 is
            // clamped to 254.
            var motionUnit = (int) (factor * 254);
            if (motionUnit < 0) motionUnit = 0;
            if (motionUnit > 254) motionUnit = 254;
            var durationMs = (int) duration.TotalMilliseconds;
            if (durationMs <= 0)
            {
                // Instant motion
                EnqueueStep(motionUnit);
                return;
            }

            // Simulate 100ms steps for smooth motion
            var stepCount = durationMs / 100;
            // Durations from 1 to 99 ms still produce one step that goes straight to the target.
            if (stepCount <= 0) stepCount = 1;

            var startPosition = _currentPosition;
            for (var i = 1; i <= stepCount; i++)
            {
                // The multiplication happens before the division. For example, 1000 ms from 127 to
                // 254 gives ten steps: 139, 152, ..., 254. The last step always equals the target.
                var stepPosition = startPosition + (motionUnit - startPosition) * i / stepCount;
                EnqueueStep(stepPosition);
            }
        }
    }


    private void EnqueueStep(int position)
    {
        _servoSteps.Enqueue(position);
    }

    private static byte Clamp(int position)
    {
        if (position < 0) position = 0;
        if (position > 254) position = 254;
        return (byte) position;
    }

    public (byte s0, byte s1, byte s2) DequeueSteps()
    {
        // 255 marks an empty slot, since a dequeued position never exceeds 254.
        byte s0 = 255, s1 = 255, s2 = 255;
        lock (_servoSteps) // Ensure thread safety
        {
            if (_servoSteps.Count > 0)
                s0 = Clamp(_servoSteps.Dequeue());
            if (_servoSteps.Count > 0)
                s1 = Clamp(_servoSteps.Dequeue());
            if (_servoSteps.Count > 0)
                s2 = Clamp(_servoSteps.Dequeue());

            // The current position follows the last position actually dequeued, not the target of
            // the motion.
            if (s2 != 255)
                _currentPosition = s2;
            else if (s1 != 255)
                _currentPosition = s1;
            else if (s0 != 255)
                _currentPosition = s0;
        }

        return (s0, s1, s2);
    }
}
