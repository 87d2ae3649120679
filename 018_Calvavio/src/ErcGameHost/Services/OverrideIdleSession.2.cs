namespace Calvavio.ErcGameHost.Services;

/// <summary>
/// Timer-free OVERRIDE idle session. The owner records user interactions while the session is
/// enabled and periodically evaluates whether the idle timeout has elapsed.
/// </summary>
internal sealed class OverrideIdleSession
{
	private readonly TimeProvider _clock;
	private long _lastInteraction;

	public bool Enabled { get; private set; }

	public OverrideIdleSession() : this(TimeProvider.System)
	{
	}

	public OverrideIdleSession(TimeProvider clock)
	{
		_clock = clock ?? throw new ArgumentNullException(nameof(clock));
	}

	public void Enable()
	{
		Enabled = true;
		// Enabling restarts the idle window, so a session enabled after a long pause is not
		// reported as already expired.
		_lastInteraction = _clock.GetTimestamp();
	}

	public void Disable()
	{
		Enabled = false;
	}

	/// <summary>
	/// Records a component-function action. No-op while the session is disabled so callers can
	/// invoke this unconditionally from their command entry points.
	/// </summary>
	public void RecordComponentFunction()
	{
		if (Enabled)
		{
			_lastInteraction = _clock.GetTimestamp();
		}
	}

	public bool HasExpired(TimeSpan timeout)
	{
		// A disabled session never expires. A zero or negative timeout reports expiry as soon as
		// the session is enabled.
		return Enabled
		       && _clock.GetElapsedTime(_lastInteraction) >= timeout;
	}
}
