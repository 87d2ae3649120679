/*
 * Immutable records for version-2 license certificate trust and storage: a trusted root names a
 * public key by id and environment, a bundle groups roots, a policy binds an environment and
 * audience to allowed roots with a clock-skew tolerance, and the stored form wraps a signed
 * certificate with renewal time, storage time and an optional applied revision.
 */
using Calvavio.Cloud.Common.Licensing;

namespace Calvavio.Licensing.Offline;

public sealed record TrustedLicenseRoot
{
    public required string RootKeyId { get; init; }

    public required string Environment { get; init; }

    public string Algorithm { get; init; } = "ECDSA-P384-SHA384-P1363";

    public required string PublicKeySpki { get; init; }
}

public sealed record LicenseTrustBundle
{
    public int Version { get; init; } = 1;

    public IReadOnlyList<TrustedLicenseRoot> Roots { get; init; } =
        Array.Empty<TrustedLicenseRoot>();
}

public sealed record LicenseCertificateV2Policy
{
    public required string Environment { get; init; }

    public required string Audience { get; init; }

    public int ClockSkewMinutes { get; init; } = 5;

    public required IReadOnlyList<TrustedLicenseRoot> TrustRoots { get; init; }
}

public sealed record StoredLicenseCertificateV2
{
    public int StorageVersion { get; init; } = 1;

    public required SignedLicenseCertificateV2 Certificate { get; init; }

    public required DateTimeOffset RenewAfterUtc { get; init; }

    public required DateTimeOffset StoredAtUtc { get; init; }

    public string? AppliedLicenseRevision { get; init; }

    public string CertificateKind { get; init; } = "online";
}
