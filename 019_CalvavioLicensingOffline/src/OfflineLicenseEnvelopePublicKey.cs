using Calvavio.Cloud.Common.Licensing;

namespace Calvavio.Licensing.Offline;

public sealed record OfflineLicenseEnvelopePublicKey
{
    public required string KeyId { get; init; }
    public string Algorithm { get; init; } = LicenseCryptoAlgorithms.OfflineEnvelope;
    public required string PublicKey { get; init; }
}
