namespace Calvavio.ErcMediaBox.Services;

/// <summary>Serializes configuration and unconfiguration transitions.</summary>
public sealed class ConfigurationTransition
{
    private readonly object _sync = new();
    private string? _completedRequest;
    private bool _busy;
    private bool _configured;
    private long _generation;

    /// <summary>Whether a configuration or unconfiguration transition is in progress.</summary>
    public bool IsBusy { get { lock (_sync) return _busy; } }

    /// <summary>Whether the last committed transition is configuration.</summary>
    public bool IsConfigured { get { lock (_sync) return _configured; } }

    /// <summary>Current transition generation used to ignore stale worker continuations.</summary>
    public long Generation { get { lock (_sync) return _generation; } }

    /// <summary>Accepts the first request and reports duplicate successes without hiding busy failures.</summary>
    public ConfigurationAcceptance Begin(string request, out long generation)
    {
        lock (_sync)
        {
            generation = _generation;
            if (_busy) return ConfigurationAcceptance.Busy;
            if (_configured && _completedRequest == request) return ConfigurationAcceptance.Duplicate;
            generation = ++_generation;
            _busy = true;
            _configured = false;
            return ConfigurationAcceptance.Accepted;
        }
    }

    /// <summary>Publishes side effects and the committed configured flag under one lock.</summary>
    public bool Commit(long generation, string request, Action activate)
    {
        lock (_sync)
        {
            if (generation != _generation) return false;
            activate();
            _completedRequest = request;
            _configured = true;
            return true;
        }
    }

    /// <summary>Releases a completed or failed transition without changing the committed configuration flag.</summary>
    public void End()
    {
        lock (_sync) _busy = false;
    }

    /// <summary>
    /// Restores committed state under one lock only when no newer transition has become current and no other
    /// transition is active.
    /// </summary>
    public bool Recover(long generation, Action activate)
    {
        lock (_sync)
        {
            if (generation != _generation || !_configured || _busy) return false;
            activate();
            return true;
        }
    }

    /// <summary>Supersedes pending transitions and clears the committed configuration.</summary>
    public long Invalidate()
    {
        lock (_sync)
        {
            _configured = false;
            _completedRequest = null;
            return ++_generation;
        }
    }
}
