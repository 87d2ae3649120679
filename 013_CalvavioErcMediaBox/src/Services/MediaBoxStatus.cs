/*
 * Keeps the media box's displayed status behind one lock and also acts as a Serilog sink. Each
 * setter changes fields inside the lock through Update and then raises Changed. Snapshot copies
 * the fields under the same lock into an immutable record. Identify raises IdentifyRequested only
 * when identifying switches on. Warnings and errors reported through Emit reach ReportIssue, which
 * throttles repeats of a message.
 */
using System.Collections.Generic;
using System.Linq;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcCoreWebClient;
using Serilog.Core;
using Serilog.Events;

namespace Calvavio.ErcMediaBox.Services;

public sealed record MediaBoxStatusSnapshot(
    string BoxId,
    string Version,
    string OperationalState,
    bool HasConfiguration,
    bool IsIdentifying,
    IReadOnlyList<MediaDeviceStatus> Devices);

public sealed class MediaBoxStatus : ILogEventSink
{
    private readonly object _gate = new();
    private string _boxId = "—";
    private string _coreMode = "Connected";
    private string _control = "Not started";
    private bool _connected;
    private bool _configured;
    private bool _identifying;
    private MediaDeviceStatus[] _devices = [];
    private readonly Dictionary<string, DateTimeOffset> _reported = [];

    public event Action? Changed;
    public event Action? IssueReported;
    public event Action? IdentifyRequested;

    public MediaBoxStatusSnapshot Snapshot
    {
        get
        {
            lock (_gate)
                return new MediaBoxStatusSnapshot(_boxId, typeof(MediaBoxStatus).Assembly.GetName().Version?.ToString() ?? "Unknown",
                    !_connected || _control is "Disconnected" ? "Disconnected" : _control is "Connecting" ? "Connecting" : _coreMode,
                    _configured, _identifying, _configured ? _devices.ToArray() : []);
        }
    }
    public void SetIdentity(string id) => Update(() => _boxId = id);
    public void SetConnection(bool connected) => Update(() => _connected = connected);
    public void SetControl(string state) => Update(() => _control = state);
    /// <summary>
    /// The default mode shows as "Connected" and Active as "Operational".
    /// </summary>
    public void SetCoreMode(ErcMode mode) => Update(() => _coreMode = mode == default ? "Connected" : mode == ErcMode.Active ? "Operational" : mode.ToString());
    public void SetConfigured(bool configured) => Update(() => _configured = configured);
    /// <summary>
    /// Windows always reports one fixed device; otherwise only the first settings entry counts,
    /// named by a fallback when its id is null.
    /// </summary>
    public void SetDevices(IEnumerable<DtoAudioCardSettings> settings, bool windows) => Update(() => _devices = windows
        ? [new MediaDeviceStatus("Default Windows Audio Device", "Active")]
        : settings.Take(1).Select(s => new MediaDeviceStatus(s.AudioCardId ?? "Default audio device", "Active")).ToArray());
    public void SetDeviceState(string id, string state) => Update(() => _devices = _devices.Select(d => d.Id == id ? d with { Status = state } : d).ToArray());
    public void Identify(bool show)
    {
        bool start;
        lock (_gate)
        {
            start = show && !_identifying;
            _identifying = show;
        }

        Changed?.Invoke();
        if (start) IdentifyRequested?.Invoke();
    }

    public void Emit(LogEvent logEvent)
    {
        if (logEvent.Level >= LogEventLevel.Warning) ReportIssue(logEvent.RenderMessage(), logEvent.Timestamp);
    }

    public void ReportIssue(string message, DateTimeOffset timestamp)
    {
        lock (_gate)
        {
            // Repeats of a message within a minute of its last record are dropped without
            // notifying.
            if (_reported.TryGetValue(message, out DateTimeOffset previous) && timestamp - previous < TimeSpan.FromMinutes(1)) return;
            // At 100 entries the whole table is cleared, so throttling restarts for every message.
            if (_reported.Count >= 100) _reported.Clear();
            _reported[message] = timestamp;
        }

        IssueReported?.Invoke();
    }

    private void Update(Action update)
    {
        // Changed is raised after the lock is released.
        lock (_gate) update();
        Changed?.Invoke();
    }
}
