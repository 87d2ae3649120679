/*
 * Status records for an audio box and its devices, each deriving a display value from stored
 * strings.
 */
using System.Collections.Generic;

namespace Calvavio.ErcAudioBox.Services;

public sealed record AudioBoxStatusSnapshot(
    string BoxId,
    string Core,
    string Connection,
    string Control,
    string Configuration,
    string Identification,
    IReadOnlyList<string> Issues,
    IReadOnlyList<AudioDeviceStatus> Devices,
    bool HasConfiguration,
    string Version,
    bool IsIdentifying,
    string CoreOperationalState)
{
    /// <summary>
    /// A Connection other than "Verbonden" always gives "Disconnected"; only when connected are the
    /// two Control texts mapped, and any other Control falls through to CoreOperationalState.
    /// </summary>
    public string OperationalState => Connection != "Verbonden"
        ? "Disconnected"
        : Control switch
        {
            "Verbinding maken…" => "Connecting",
            "Verbinding verbroken" => "Disconnected",
            _ => CoreOperationalState
        };
}

public sealed record AudioDeviceStatus(string Id, string Status, bool IsAsio)
{
    /// <summary>
    /// Prefix arms run first, so "Active (idle)" gets the same colour as "Available"; any status
    /// matched by no earlier arm, unknown ones included, gets the final colour.
    /// </summary>
    public string IndicatorColor => Status switch
    {
        _ when Status.StartsWith("Active") => "#A7C817",
        _ when Status.StartsWith("Available") => "#A7C817",
        _ when Status.StartsWith("Unavailable") => "#E75A5A",
        "Not found" => "#E75A5A",
        "Unused" => "#555555",
        _ => "#FFD447"
    };
}
