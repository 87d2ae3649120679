namespace Calvavio.ErcDesigner.CoreConnection;

/// <summary>
/// The text shown for an error code of the server's emergency certificate routes.
/// </summary>
public static class EmergencyLicenseFeedback
{
    public static string ForError(string? error) => error switch
    {
        null or "" => "The emergency certificate could not be requested.",
        "CLOUD_INSTALLATION_NOT_LINKED" => "This Calvavio Server is not linked with Calvavio Cloud. Link it first.",
        "CLOUD_UNAVAILABLE" => "Calvavio Cloud could not be reached. Check the server's internet connection and try again.",
        "EMERGENCY_NOT_ELIGIBLE" => "No subscription of this installation is eligible for an emergency certificate.",
        _ => "The emergency certificate could not be requested (" + error + ")."
    };
}
