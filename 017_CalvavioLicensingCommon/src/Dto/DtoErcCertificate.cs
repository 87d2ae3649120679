/*
 * Wraps a single nullable string of certificate content.
 */
namespace Calvavio.Licensing.Common.Dto;
public class DtoErcCertificate
{
    public string? CertificateContent { get; set; }
}
