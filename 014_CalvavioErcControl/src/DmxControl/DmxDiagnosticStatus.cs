/*
 * Holds an init-only snapshot of one device's diagnostic run: its settings, time window, frame and
 * send counters, and stop reason.
 */
namespace Calvavio.ErcControl.DmxControl;

/// <summary>
/// Status of a DMX diagnostic run.
/// </summary>
public sealed class DmxDiagnosticStatus
{
    public string DeviceId { get; init; }
    public bool IsActive { get; init; }
    public DmxDiagnosticPattern? Pattern { get; init; }
    public int FrequencyHz { get; init; }
    public int DurationSeconds { get; init; }
    public DateTimeOffset? StartedAtUtc { get; init; }
    public DateTimeOffset? ExpiresAtUtc { get; init; }
    /// <summary>
    /// Uses the same uint type as the frame number passed to the frame generator.
    /// </summary>
    public uint LastGeneratedFrameNumber { get; init; }
    public long GeneratedFrameCount { get; init; }
    public long SuccessfulSendCount { get; init; }
    public DateTimeOffset? LastSuccessfulSendAtUtc { get; init; }
    public string StopReason { get; init; }
}
