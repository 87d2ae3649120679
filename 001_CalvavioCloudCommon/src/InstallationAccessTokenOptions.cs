/*
 * Holds issuer, audience, signing key and lifetimes for installation tokens and pairing; by
 * default the 10-minute pairing window with 5-second polls allows about 120 polls.
 */
namespace Calvavio.Cloud.Common;

public sealed class InstallationAccessTokenOptions
{
    public string Issuer { get; set; } = "Calvavio.Cloud.Installations";
    public string Audience { get; set; } = "Calvavio.Cloud.API";
    public string SigningKey { get; set; } = string.Empty;
    public string VerificationUri { get; set; } = "https://cloud-staging.vendor.example/portal/";
    public int AccessTokenLifetimeMinutes { get; set; } = 10;
    public int RefreshTokenLifetimeDays { get; set; } = 90;
    public int PairingLifetimeMinutes { get; set; } = 10;
    public int PairingPollIntervalSeconds { get; set; } = 5;
}
