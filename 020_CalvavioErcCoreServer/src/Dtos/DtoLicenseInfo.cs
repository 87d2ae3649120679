namespace Calvavio.ErcCoreServer.Dtos;

/// <summary>
/// Licence state of the core. RequestedUserAction and CurrentError hold names of
/// LicenseUserAction and LicenseErrorType.
/// </summary>
public class DtoLicenseInfo
{
    public bool LicenseActive { get; set; }

    public DateTime? ExpiryTime { get; set; }

    public bool WarnForExpiration { get; set; }

    public string RequestedUserAction { get; set; }

    public string CurrentError { get; set; }
}
