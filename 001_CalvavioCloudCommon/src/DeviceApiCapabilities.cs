/*
 * Defines the string tokens a device client sends to show which API behaviours it supports, and
 * gathers them into one read-only list the current client reports.
 */
namespace Calvavio.Cloud.Common;

/// <summary>
/// Shared capability tokens for device clients.
/// </summary>
public static class DeviceApiCapabilities
{
    public const string PairingLicenseAtStart = "pairing-license-at-start";
    public const string LegacyPostExchangeLicenseClaim = "legacy-post-exchange-license-claim";
    public const string InstallationCredentialRefresh = "installation-credential-refresh";
    public const string InstallationHeartbeat = "installation-heartbeat";
    public const string InstallationSelfUnlink = "installation-self-unlink";
    public const string ScopedAiToken = "scoped-ai-token";
    public const string OnlineLicenseCertificates = "online-license-certificates";
    public const string EmergencyLicenseCertificates = "emergency-license-certificates";
    /// <summary>
    /// The sent value ends in a version suffix that the constant's name lacks, so receivers must
    /// match the value.
    /// </summary>
    public const string PhysicalDeviceFingerprint = "physical-device-fingerprint-v2";

    /// <summary>
    /// Holds every constant above in declaration order; a new token is not reported until it is
    /// added here.
    /// </summary>
    public static readonly IReadOnlyList<string> CurrentClientCapabilities =
    [
        PairingLicenseAtStart,
        LegacyPostExchangeLicenseClaim,
        InstallationCredentialRefresh,
        InstallationHeartbeat,
        InstallationSelfUnlink,
        ScopedAiToken,
        OnlineLicenseCertificates,
        EmergencyLicenseCertificates,
        PhysicalDeviceFingerprint
    ];
}
