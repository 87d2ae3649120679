namespace Calvavio.Cloud.Common.Licensing;

/// <summary>
/// Publishes the issuer key that signed a v2 certificate (<see cref="LicenseCertificateClaimsV2.SigningKeyId"/>),
/// itself signed by a trusted license root.
/// </summary>
public sealed record LicenseIssuerManifest
{
    public required string IssuerKeyId { get; init; }
    public required string Environment { get; init; }
    public string Algorithm { get; init; } = LicenseCryptoAlgorithms.CloudIssuer;
    public required string PublicKeySpki { get; init; }
    public required DateTimeOffset NotBeforeUtc { get; init; }
    public required DateTimeOffset NotAfterUtc { get; init; }
    public required string RootKeyId { get; init; }
    public required string RootSignature { get; init; }
}
