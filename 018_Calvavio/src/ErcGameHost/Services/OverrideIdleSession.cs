/*
 * Measures how long an override session has gone without interaction, using timestamps from the
 * given TimeProvider. Enable starts the clock, RecordComponentFunction restarts it only while
 * enabled, and HasExpired is false whenever the session is disabled.
 */
using System;

namespace Calvavio.ErcGameHost.Services;

internal sealed class OverrideIdleSession
{
    private readonly TimeProvider _clock;
    private long _lastInteraction;

    public bool Enabled { get; private set; }

    public OverrideIdleSession() : this(TimeProvider.System) { }

    public OverrideIdleSession(TimeProvider clock)
    {
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    public void Enable()
    {
        Enabled = true;
        _lastInteraction = _clock.GetTimestamp();
    }

    public void Disable()
    {
        Enabled = false;
    }

    public void RecordComponentFunction()
    {
        if (Enabled) _lastInteraction = _clock.GetTimestamp();
    }

    /// <summary>
    /// A timeout of zero or less counts as expired as soon as the session is enabled.
    /// </summary>
    public bool HasExpired(TimeSpan timeout)
    {
        return Enabled && _clock.GetElapsedTime(_lastInteraction) >= timeout;
    }
}
