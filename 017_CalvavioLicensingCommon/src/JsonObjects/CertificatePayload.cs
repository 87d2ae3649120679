/*
 * Plain data holder for two nullable strings and an Expires DateTime, which defaults to
 * DateTime.MinValue when unset.
 */
namespace Calvavio.Licensing.Common.JsonObjects;

public class CertificatePayload
{
    public string? LicenseKey { get; set; }
    public string? HardwareId { get; set; }
    public DateTime Expires { get; set; }
}
