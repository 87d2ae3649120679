/*
 * Immutable records for offline licensing: the public keys and settings shipped to a client, a
 * pending encrypted request with its expiry, a stored signed manual certificate with its validity
 * window, and the result returned when a request is rendered as a QR code. Required members must
 * be set when the record is created; the others fall back to defaults.
 */
using System.Text.Json.Serialization;
using Calvavio.Cloud.Common.Licensing;

namespace Calvavio.Licensing.Offline;

public sealed record OfflineLicenseManualIssuerPublicKey
{
    public required string KeyId { get; init; }
    /// <summary>
    /// Takes this fixed algorithm label whenever the property is not set.
    /// </summary>
    public string Algorithm { get; init; } = "TINYRSA-125-SHA256-V1";
    public required string PublicKey { get; init; }
}

public sealed record OfflineLicenseClientBundle
{
    public int Version { get; init; } = 1;
    public required string Environment { get; init; }
    public required string PortalBaseUrl { get; init; }
    public required string PreferredEnvelopeKeyId { get; init; }
    public required string PreferredManualIssuerKeyId { get; init; }
    /// <summary>
    /// Both key lists default to empty arrays rather than null; the preferred key ids are not
    /// checked against them here.
    /// </summary>
    public IReadOnlyList<OfflineLicenseEnvelopePublicKey> EnvelopeKeys { get; init; } = Array.Empty<OfflineLicenseEnvelopePublicKey>();
    public IReadOnlyList<OfflineLicenseManualIssuerPublicKey> ManualIssuerKeys { get; init; } = Array.Empty<OfflineLicenseManualIssuerPublicKey>();
}

public sealed record PendingOfflineLicenseRequestV2
{
    public int StorageVersion { get; init; } = 1;
    public required OfflineLicenseRequestPayloadV2 Payload { get; init; }
    public required string EncryptedRequest { get; init; }
    public required DateTimeOffset ExpiresAtUtc { get; init; }
    public required DateTimeOffset CreatedAtUtc { get; init; }
}

public sealed record StoredOfflineManualLicenseCertificateV2
{
    public int StorageVersion { get; init; } = 1;
    public required OfflineLicenseRequestPayloadV2 Request { get; init; }
    public required string SignatureCode { get; init; }
    public required string SigningKeyId { get; init; }
    /// <summary>
    /// Nothing here checks that NotBeforeUtc precedes NotAfterUtc.
    /// </summary>
    public required DateTimeOffset NotBeforeUtc { get; init; }
    public required DateTimeOffset NotAfterUtc { get; init; }
    public required DateTimeOffset StoredAtUtc { get; init; }
}

/// <summary>
/// Record equality compares the PngQrCode array by reference, not by its bytes.
/// </summary>
public sealed record OfflineLicenseRequestV2Result(
    byte[] PngQrCode,
    string RequestNonce,
    string DirectUrl,
    DateTimeOffset RequestExpiresAtUtc);
