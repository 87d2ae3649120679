/*
 * The cloud's answer about emergency licences: which subscriptions of this physical device may
 * still issue one, with counts, and the outcome of a request.
 */
namespace Calvavio.ErcCoreServer.Dtos;

public class DtoEmergencyLicenseEligibility
{
    public bool Success { get; set; }

    public string Error { get; set; }

    public Guid PhysicalDeviceId { get; set; }

    public IReadOnlyList<DtoEmergencySubscriptionEligibility> Subscriptions { get; set; } = [];
}

public class DtoEmergencySubscriptionEligibility
{
    public Guid SubscriptionId { get; set; }

    public string Status { get; set; }

    public DateTime? CurrentPeriodEndsAtUtc { get; set; }

    public int Allowance { get; set; }

    public int Issued { get; set; }

    public int Remaining { get; set; }

    public bool IsBlocked { get; set; }

    public bool IsEligible { get; set; }
}

/// <summary>
/// Outcome of RequestEmergencyLicense. NotAfterUtc is nullable, and Error is its only text field.
/// </summary>
public class DtoEmergencyLicenseResult
{
    public bool Success { get; set; }

    public string Error { get; set; }

    public DateTime? NotAfterUtc { get; set; }

    public int RemainingAfterIssuance { get; set; }

    public bool Reused { get; set; }
}
