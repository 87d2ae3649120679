namespace Calvavio.ErcCoreServer.Services;

public sealed class OfflineLicenseCertificateV2Options
{
    public bool Enabled { get; set; }

    public string ClientBundlePath { get; set; } = "offline-license-v2-keys.json";

    public int RequestLifetimeHours { get; set; } = 24;

    /// <summary>How long a certificate from an offline code is in force, counted from its request.</summary>
    public int CertificateLifetimeDays { get; set; } = 30;
}
