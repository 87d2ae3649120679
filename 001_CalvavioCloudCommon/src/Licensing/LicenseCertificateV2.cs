/*
 * Describes a v2 license certificate: claims binding one subscription assignment to one hardware
 * ID between NotBeforeUtc and NotAfterUtc, carried with a signature and an issuer manifest.
 */
namespace Calvavio.Cloud.Common.Licensing;

/// <summary>
/// Stable, certificate-local v2 claims.
/// </summary>
public sealed record LicenseCertificateClaimsV2
{
    /// <summary>
    /// Not required, so it stays 2 when callers omit it.
    /// </summary>
    public int Version { get; init; } = 2;
    public required Guid CertificateId { get; init; }
    /// <summary>
    /// Required forces callers to set each value; the empty-string initializers never survive
    /// object creation.
    /// </summary>
    public required string Issuer { get; init; } = string.Empty;
    public required string Audience { get; init; } = string.Empty;
    public required string Environment { get; init; } = string.Empty;
    public required Guid SubscriptionId { get; init; }
    public required Guid AssignmentId { get; init; }
    public required string HardwareId { get; init; } = string.Empty;
    public required DateTimeOffset IssuedAtUtc { get; init; }
    public required DateTimeOffset NotBeforeUtc { get; init; }
    public required DateTimeOffset NotAfterUtc { get; init; }
    /// <summary>
    /// Optional; an empty list when omitted.
    /// </summary>
    public IReadOnlyList<string> Features { get; init; } = [];
    public required string SigningKeyId { get; init; } = string.Empty;
}

public sealed record SignedLicenseCertificateV2
{
    public required LicenseCertificateClaimsV2 Claims { get; init; }
    public required string Signature { get; init; }
    public required LicenseIssuerManifest IssuerManifest { get; init; }
}
