/*
 * Has the same fields as the certificate signature request plus an activation key; strings default
 * to empty and V to 1.
 */
namespace Calvavio.Licensing.Common.Dto;
public sealed class DtoOfflineEncryptedRequest
{
    public int V { get; set; } = 1;
    public string ActivationKey { get; set; } = "";
    public string HardwareId { get; set; } = "";
    public string Nonce { get; set; } = "";
    public DateTime ValidUntilUtc { get; set; }
    public DateTime CertificateCreatedUtc { get; set; }
}
