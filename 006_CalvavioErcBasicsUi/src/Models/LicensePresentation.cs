/*
 * Turns raw license status into UI text: a title, guidance, an expiry warning and two display
 * flags. Create depends only on its arguments, with the current time passed in by the caller.
 */
namespace Calvavio.ErcBasicsUi.Models;

public sealed record LicensePresentation(
    string Title, string Guidance, string ExpiryWarning,
    bool ShowEmergency, bool ShowOfflineRenewal)
{
    public static LicensePresentation Create(
        bool available, bool active, string kind, DateTime expiryUtc,
        string error, string attention, DateTime nowUtc)
    {
        if (!available)
            return new("License status unavailable", "Connect to the server to check its certificate.", "", false, false);

        TimeSpan remaining = expiryUtc - nowUtc;
        // Only an active license with a known expiry under 7 days away counts as imminent.
        bool imminent = active && expiryUtc != DateTime.MinValue && remaining < TimeSpan.FromDays(7);
        // Days round up: 2.5 days left shows 3 days and 1.2 shows 2; exactly one day reads 1 day,
        // and anything under a day gets its own text.
        string warning = !imminent ? "" :
            remaining <= TimeSpan.Zero ? "Certificate expiry reached. Waiting for an updated server status." :
            remaining < TimeSpan.FromDays(1) ? "Certificate expires in less than a day." :
            remaining == TimeSpan.FromDays(1) ? "Certificate expires in 1 day." :
            $"Certificate expires in {(int)Math.Ceiling(remaining.TotalDays)} days.";

        // A null or unknown kind takes the default arm; for an inactive license the error name
        // picks the title, with a case-insensitive Expired match.
        string title = active ? kind switch
        {
            "offline" => "Valid offline certificate",
            "emergency" => "Temporary emergency license active",
            _ => "Valid license certificate"
        } : error == "NoCertificate" ? "No license certificate found" :
            (error ?? "").Contains("Expired", StringComparison.OrdinalIgnoreCase)
            ? "License certificate expired" : "License certificate is not valid";

        string guidance = active ? kind switch
        {
            "online" => "This certificate is automatically renewed by this server.",
            "offline" => "Renew this certificate manually before it expires.",
            "emergency" => expiryUtc == DateTime.MinValue
                ? "Restore your normal license in Calvavio Cloud."
                : $"Certificate valid until {expiryUtc.ToLocalTime():g}. Restore your normal license in Calvavio Cloud.",
            _ => ""
        } : "Assign or check this server's license in Calvavio Cloud. Its certificate is downloaded automatically.";

        // A renewal attention text replaces the guidance in every state but renames the title only
        // for an active license; otherwise an imminent warning becomes the title.
        if (!string.IsNullOrWhiteSpace(attention))
            guidance = attention;
        if (active && !string.IsNullOrWhiteSpace(attention))
            title = "Certificate renewal needs attention";
        else if (imminent)
            title = warning;
        return new(title, guidance, warning, !active, imminent && kind == "offline");
    }
}
