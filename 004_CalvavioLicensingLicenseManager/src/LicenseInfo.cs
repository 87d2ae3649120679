/*
 * Plain holder for the license key, expiry and hardware ID taken from a verified certificate.
 */
namespace Calvavio.Licensing.LicenseManager;

public class LicenseInfo
{
    public string LicenseKey { get; set; } = string.Empty;

    public DateTime? CertificateExpiry { get; set; } = null;

    public string HardwareId { get; set; } = string.Empty;
}
