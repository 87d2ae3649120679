/*
 * Plain data carried to and from the core's web API: the audio set-up an audio box loads when it
 * is configured, and the start request and status of a DMX diagnostic run.
 */
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcCoreWebClient;

/// <summary>
/// Audio set-up of an audio box: its cards, its players with their output routing and its inputs.
/// </summary>
public class DtoAudioConfiguration
{
    /// <summary>
    /// A null list is read as empty. A card is driven only when a detected card has the same id and
    /// IsAsio value, and a repeated id after the first is skipped.
    /// </summary>
    public DtoAudioCardSettings[] AudioCardSettingsList { get; set; }

    public DtoAudioPlayerChannel[] AudioPlayers { get; set; }

    public DtoAudioInputChannel[] AudioInputs { get; set; }
}

public class DtoAudioCardSettings
{
    public bool IsAsio { get; set; }

    /// <summary>
    /// Null is read as AudioCard.DefaultWindowsAudioDevice.
    /// </summary>
    public string AudioCardId { get; set; }

    public double MasterVolume { get; set; }
}

public class DtoAudioPlayerChannel
{
    /// <summary>
    /// Players are looked up by this name, ignoring case, so two names that differ only in case
    /// fail the configuration.
    /// </summary>
    public string Name { get; set; }

    public DtoAudioOutputRouting[] AudioOutputs { get; set; }
}

public class DtoAudioOutputRouting
{
    public string AudioCardId { get; set; }

    /// <summary>
    /// Counted from 1, so output 1 becomes channel index 0.
    /// </summary>
    public int OutputNumber { get; set; }

    public AudioRoutingMode Mode { get; set; }
}

public class DtoAudioInputChannel
{
    public string Name { get; set; }

    public string AudioInputDeviceId { get; set; }
}

/// <summary>DMX diagnostic test patterns (the core's DmxDiagnosticPattern).</summary>
public enum DmxDiagnosticPattern
{
    SolidCounter8 = 0,
    Counter32 = 1,
    Constant5 = 2
}

public class DtoStartDmxDiagnostic
{
    public DmxDiagnosticPattern Pattern { get; set; }

    public int DurationSeconds { get; set; }
}

/// <summary>Status of a DMX diagnostic run on a device.</summary>
public class DtoDmxDiagnosticStatus
{
    public string DeviceId { get; set; }

    public bool IsActive { get; set; }

    public DmxDiagnosticPattern? Pattern { get; set; }

    public int FrequencyHz { get; set; }

    public int DurationSeconds { get; set; }

    public DateTimeOffset? StartedAtUtc { get; set; }

    public DateTimeOffset? ExpiresAtUtc { get; set; }

    public uint LastGeneratedFrameNumber { get; set; }

    public long GeneratedFrameCount { get; set; }

    public long SuccessfulSendCount { get; set; }

    public DateTimeOffset? LastSuccessfulSendAtUtc { get; set; }

    public string StopReason { get; set; }
}
