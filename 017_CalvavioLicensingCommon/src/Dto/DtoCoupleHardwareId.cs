/*
 * Pairs a license key with a hardware id; MayUpdateHardwareId defaults to false.
 */
namespace Calvavio.Licensing.Common.Dto;

public class DtoCoupleHardwareId
{
    public string? LicenseKey { get; set; }
    public string? HardwareId { get; set; }
    public bool MayUpdateHardwareId { get; set; } = false;
}
