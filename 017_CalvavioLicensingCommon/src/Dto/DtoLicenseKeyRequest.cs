/*
 * Carries a license key, a hardware id and an AllowRecouple flag.
 */
namespace Calvavio.Licensing.Common.Dto;

public class DtoLicenseKeyRequest
{
    public string? LicenseKey { get; set; }
    public string? HardwareId { get; set; }
    public bool AllowRecouple { get; set; }
}
