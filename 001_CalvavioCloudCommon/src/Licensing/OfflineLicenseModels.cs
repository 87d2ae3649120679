namespace Calvavio.Cloud.Common.Licensing;

/// <summary>
/// Protocol algorithm identifiers are stable release data.
/// </summary>
public static class LicenseCryptoAlgorithms
{
    public const string CloudIssuer = "ECDSA-P256-SHA256-P1363";
    public const string TrustRoot = "ECDSA-P384-SHA384-P1363";
    public const string OfflineManual = "TINYRSA-125-SHA256-V1";
    public const string OfflineEnvelope = "RSA-3072-OAEP-SHA256";
}

/// <summary>Canonical startup feature set.</summary>
public static class LicenseFeatureNames
{
    public const string Core = "core";
}
