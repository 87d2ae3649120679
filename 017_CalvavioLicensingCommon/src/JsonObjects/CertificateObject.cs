/*
 * Plain data holder pairing two nullable strings; both stay null unless set.
 */
namespace Calvavio.Licensing.Common.JsonObjects;

public class CertificateObject
{
    public string? Certificate { get; set; }
    public string? Signature { get; set; }
}
