/*
 * Holds the audio box's display state (identity, Core address, connection and mode, configuration,
 * identification, device list and recent warnings) behind one lock, and raises Changed after each
 * mutation so a listener can re-read Snapshot. As a Serilog sink, warnings and errors pass through
 * Emit into ReportIssue, which throttles repeats and keeps a short history. Detected cards arrive
 * through SetDetectedDevices, and ApplyDevices switches the shown list to the configured cards
 * until ResetDevices. Events are raised only after the lock is released.
 */
using Calvavio.ErcAudioBox.Models;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcCoreWebClient;
using Serilog.Core;
using Serilog.Events;
using System.Globalization;

namespace Calvavio.ErcAudioBox.Services;

public sealed class AudioBoxStatus : ILogEventSink
{
    public PlaybackSettings PlaybackSettings { get; }
    private readonly object _gate = new();

    public event Action? Changed;
    public event Action? IssueReported;
    public event Action? IdentifyRequested;
    public event Action? DevicesDetected;

    private readonly Queue<string> _issues = new();
    private readonly Dictionary<string, DateTimeOffset> _reported = new();
    private string _boxId = "—", _core = "—", _connection = "Wachten op Core", _configuration = "Niet geladen";
    private string _identification = "", _control = "Niet gestart";
    private string _coreOperationalState = "Connected";
    private bool _hasConfiguration;
    private AudioDeviceStatus[] _detected = [];
    private AudioDeviceStatus[] _devices = [];
    private readonly string _version = typeof(AudioBoxStatus).Assembly.GetName().Version?.ToString() ?? "Unknown";
    private bool _isIdentifying;

    public AudioBoxStatus(PlaybackSettings? playbackSettings = null)
    {
        PlaybackSettings = playbackSettings ?? PlaybackSettings.Local();
    }

    public AudioBoxStatusSnapshot Snapshot
    {
        // Returns copies of the arrays with issues reversed, so callers get the newest issue first
        // and never touch the live collections.
        get { lock (_gate) return new(_boxId, _core, _connection, _control, _configuration, _identification, [.. _issues.Reverse()], [.. _devices], _hasConfiguration, _version, _isIdentifying, _coreOperationalState); }
    }
    public void SetIdentity(string boxId) { Update(() => _boxId = boxId); }
    public void SetCore(string host, int port) { Update(() => _core = $"{host}:{port}"); }
    public void SetConnection(bool connected)
    {
        lock (_gate)
        {
            _connection = connected ? "Verbonden" : "Wachten op Core";
            // Losing the connection also resets the displayed Core mode to "Connected".
            if (!connected) _coreOperationalState = "Connected";
        }
        Changed?.Invoke();
    }
    public void SetControl(string state) { Update(() => _control = state); }
    /// <summary>
    /// Active and Operational both display as "Operational", and any other mode falls back to
    /// "Connected".
    /// </summary>
    public void SetCoreMode(ErcMode mode) { Update(() => _coreOperationalState = mode switch { ErcMode.Connected => "Connected", ErcMode.Configured => "Configured", ErcMode.Operational or ErcMode.Active => "Operational", _ => "Connected" }); }
    public void SetConfiguration(string state) { Update(() => _configuration = state); }
    public void SetDetectedDevices(IEnumerable<AudioCardModel> cards)
    {
        Update(() =>
        {
            // A card's own DetectionStatus takes precedence over the output-count text. Until a
            // configuration is applied, only ASIO cards are shown.
            _detected = [.. cards.Select(c => new AudioDeviceStatus(c.Id, c.DetectionStatus ?? (c.OutputCount > 0 ? $"Available · {c.OutputCount} outputs" : "Unavailable · no outputs"), c.IsAsio))];
            if (!_hasConfiguration) _devices = [.. _detected.Where(c => c.IsAsio)];
        });
        DevicesDetected?.Invoke();
    }
    public void ApplyDevices(IEnumerable<DtoAudioCardSettings> settings)
    {
        Update(() =>
        {
            var selected = settings.Select(s => (s.IsAsio, AudioCardId: s.AudioCardId ?? (s.IsAsio ? "Unknown ASIO device" : "Default Windows Audio Device"))).ToArray();
            _hasConfiguration = true;
            // Detected ASIO cards are always kept, while non-ASIO cards are kept only if some
            // selected setting is non-ASIO. A card shows "Starting…" only when both its id and its
            // ASIO flag match a selection. For example, with one ASIO selection "A", a detected
            // ASIO card "B" shows "Unused".
            _devices = [.. _detected.Where(c => c.IsAsio || selected.Any(s => !s.IsAsio)).Select(c => c with { Status = selected.Any(s => s.AudioCardId == c.Id && s.IsAsio == c.IsAsio) ? "Starting…" : "Unused" })];
            // Selected cards with no matching detected card are appended with status "Not found".
            foreach (var s in selected.Where(s => !_devices.Any(c => c.Id == s.AudioCardId && c.IsAsio == s.IsAsio))) _devices = [.. _devices, new(s.AudioCardId ?? "Default Windows Audio Device", "Not found", s.IsAsio)];
        });
    }
    public void SetDeviceState(string? id, string state)
    {
        Update(() =>
        {
            var normalized = id ?? "Default Windows Audio Device";
            _devices = [.. _devices.Select(c => c.Id == normalized ? c with { Status = state } : c)];
            // Unavailable states are also written to the detected list, so they survive
            // ResetDevices or a later ApplyDevices.
            if (state.StartsWith("Unavailable")) _detected = [.. _detected.Select(c => c.Id == normalized ? c with { Status = state } : c)];
        });
    }
    public void ResetDevices() { Update(() => { _hasConfiguration = false; _devices = [.. _detected.Where(c => c.IsAsio)]; }); }
    public void Identify(string message)
    {
        bool requested;
        // IdentifyRequested fires only on the change from idle to identifying. Repeated calls only
        // replace the message.
        lock (_gate) { requested = !_isIdentifying; _identification = message; _isIdentifying = true; }
        Changed?.Invoke(); if (requested) IdentifyRequested?.Invoke();
    }
    public void StopIdentify() { Update(() => { _identification = ""; _isIdentifying = false; }); }

    public void Emit(LogEvent logEvent)
    {
        // Events tagged AudioDeviceDetection and anything below Warning are ignored.
        if (logEvent.Properties.ContainsKey("AudioDeviceDetection")) return;
        if (logEvent.Level < LogEventLevel.Warning) return;
        var message = logEvent.RenderMessage(CultureInfo.InvariantCulture);
        if (logEvent.Exception is not null) message += " — " + logEvent.Exception.Message;
        ReportIssue(message, logEvent.Timestamp);
    }

    public void ReportIssue(string message, DateTimeOffset timestamp)
    {
        lock (_gate)
        {
            // The one-minute window counts from the last accepted time of that text. A message
            // accepted at 10:00:00 is dropped at 10:00:59 but accepted again at 10:01:00.
            if (_reported.TryGetValue(message, out var last) && timestamp - last < TimeSpan.FromMinutes(1)) return;
            // Clearing the map at 100 entries bounds memory, but it also forgets every throttle
            // window.
            if (_reported.Count >= 100) _reported.Clear();
            _reported[message] = timestamp;
            // The history keeps only the 20 newest lines.
            _issues.Enqueue($"{timestamp.ToLocalTime():HH:mm:ss}  {message}");
            while (_issues.Count > 20) _issues.Dequeue();
        }
        Changed?.Invoke(); IssueReported?.Invoke();
    }

    private void Update(Action change) { lock (_gate) change(); Changed?.Invoke(); }
}
