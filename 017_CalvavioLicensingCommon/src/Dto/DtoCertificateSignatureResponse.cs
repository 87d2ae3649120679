/*
 * Holds one signature string, Signature8, which defaults to empty rather than null.
 */
namespace Calvavio.Licensing.Common.Dto;

public sealed class DtoCertificateSignatureResponse
{
    public string Signature8 { get; set; } = string.Empty;
}
