namespace Calvavio.ErcCoreServer.Dtos;

/// <summary>
/// Licence state of the core. RequestedUserAction and CurrentError hold names of
/// LicenseUserAction and LicenseErrorType; CertificateKind is "online", "offline", "emergency"
/// or "legacy".
/// </summary>
public class DtoLicenseInfo
{
    public string CertificateKind { get; set; }

    public bool LicenseActive { get; set; }

    public DateTimeOffset? ExpiryTime { get; set; }

    public bool WarnForExpiration { get; set; }

    public bool OfflineCertificateV2Available { get; set; }

    public string RenewalAttentionMessage { get; set; }

    public string RequestedUserAction { get; set; }

    public string CurrentError { get; set; }
}
