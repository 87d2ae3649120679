/*
 * Carries a hardware id, nonce, validity end and creation time for a signing request, with V
 * defaulting to 1.
 */
namespace Calvavio.Licensing.Common.Dto;

public sealed class DtoCertificateSignatureRequest
{
    public int V { get; set; } = 1;
    public string HardwareId { get; set; } = "";
    public string Nonce { get; set; } = "";
    public DateTime ValidUntilUtc { get; set; }
    public DateTime CertificateCreatedUtc { get; set; }
}
