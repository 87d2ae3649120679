namespace Calvavio.Cloud.Common.Licensing;

/// <summary>
/// The offline v2 license request a Core sends (encrypted) to the portal and whose canonical form
/// the manual issuer signs with <see cref="TinyRsa125"/>.
/// </summary>
public sealed record OfflineLicenseRequestPayloadV2
{
    public int Version { get; init; } = 2;
    public required string Environment { get; init; }
    public required string HardwareId { get; init; }
    public required string RequestNonce { get; init; }
    public required DateTimeOffset CreatedAtUtc { get; init; }
    public required DateTimeOffset ExpiresAtUtc { get; init; }
    public required string EnvelopeKeyId { get; init; }
    public required string ManualIssuerKeyId { get; init; }
}
