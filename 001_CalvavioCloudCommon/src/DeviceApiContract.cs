/*
 * Holds the shared string constants for the device API: claim type names, route paths, path
 * segments and client version header names. The versioned routes are built at compile time by
 * putting RoutePrefix in front of a path, so changing that prefix moves every versioned route
 * together. The legacy routes are the same paths without the prefix.
 */
namespace Calvavio.Cloud.Common;

public static class CalvavioClaimTypes
{
    public const string AccountId = "calvavio_account_id";
    public const string RoomId = "calvavio_room_id";
    public const string InstallationId = "calvavio_installation_id";
    public const string CredentialFamilyId = "calvavio_credential_family_id";

    /// <summary>Claim carrying the installation credential purpose.</summary>
    public const string TokenUse = "calvavio_token_use";

    /// <summary>Claim carrying an AI-token capability string.</summary>
    public const string Capability = "calvavio_capability";
}

/// <summary>Centralized Device API routes and versioned headers.</summary>
public static class DeviceApiContract
{
    /// <summary>
    /// MajorVersion and the "v1" inside RoutePrefix are separate literals, so changing one does not
    /// update the other.
    /// </summary>
    public const int MajorVersion = 1;
    public const string RoutePrefix = "device-api/v1";

    /// <summary>Unversioned discovery/pairing endpoint kept for older clients.</summary>
    public const string LegacyPairingsRoute = "installation-pairings";
    /// <summary>
    /// Constant interpolation gives device-api/v1/installation-pairings, which is
    /// LegacyPairingsRoute with the version prefix added.
    /// </summary>
    public const string PairingsRoute = $"{RoutePrefix}/installation-pairings";

    /// <summary>
    /// The braces mark a route-template parameter named userCode rather than a literal path piece.
    /// </summary>
    public const string PairingLookupTemplate = "{userCode}";
    public const string PairingApproveSegment = "approve";

    public const string PairingExchangeSegment = "exchange";
    public const string PairingRefreshSegment = "refresh";

    /// <summary>Unversioned installation-auth endpoint kept for older clients.</summary>
    public const string LegacyInstallationAuthRoute = "installation-auth";
    public const string InstallationAuthRoute = $"{RoutePrefix}/installation-auth";

    public const string InstallationStatusSegment = "status";

    public const string InstallationClaimSubscriptionSegment = "claim-subscription";
    public const string InstallationHeartbeatSegment = "heartbeat";
    public const string InstallationAiTokenSegment = "ai-token";
    public const string InstallationRevokeSegment = "revoke";

    public const string LicenseCertificatesRoute = $"{RoutePrefix}/license/certificates";

    public const string EmergencyLicenseRoute = $"{RoutePrefix}/license/emergency-certificates";
    public const string EmergencyLicenseEligibilitySegment = "eligibility";

    /// <summary>Client versioning headers.</summary>
    public const string ClientVersionHeader = "Calvavio-Client-Version";
    public const string ProtocolVersionHeader = "Calvavio-Protocol-Version";
    public const string ClientCapabilitiesHeader = "Calvavio-Client-Capabilities";
}
