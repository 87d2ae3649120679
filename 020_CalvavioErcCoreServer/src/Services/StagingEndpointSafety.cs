/*
 * Checks at startup that the cloud, logout and licensing URLs and the certificate environment all
 * match one deployment profile, and throws once listing every mismatch. Only the exact profile
 * value "production-signing" selects the production hosts and environment. Any other value, or
 * none, means staging.
 */
using Microsoft.Extensions.Configuration;

namespace Calvavio.ErcCoreServer.Services;

internal static class StagingEndpointSafety
{
    private const string CloudHost = "cloud-staging.example";
    private const string LicensingHost = "licensing-staging-03.example";

    public static void Validate(IConfiguration configuration)
    {
        var errors = new List<string>();
        var productionSigning = string.Equals(
            configuration["DeploymentSafety:Profile"],
            "production-signing",
            StringComparison.Ordinal);
        var expectedCloudHost = productionSigning ? "cloud.example" : CloudHost;
        var expectedLicensingHost = productionSigning ? "licensing.example" : LicensingHost;
        var expectedEnvironment = productionSigning ? "production" : "staging";
        RequireHttpsHost(
            configuration,
            "CloudAuth:CloudApiBaseUrl",
            expectedCloudHost,
            errors);
        RequireHttpsHost(
            configuration,
            "CloudAuth:LogoutReturnUrl",
            expectedCloudHost,
            errors);
        RequireHttpsHost(
            configuration,
            "LicenseManager:ServerUrl",
            expectedLicensingHost,
            errors);
        var certificateEnvironment = configuration["LicenseManager:CertificateV2:Environment"];
        // This comparison is case-sensitive, unlike the host checks, and a missing value counts as
        // a mismatch.
        if (!string.Equals(certificateEnvironment, expectedEnvironment, StringComparison.Ordinal))
        {
            errors.Add(
                $"LicenseManager:CertificateV2:Environment must equal '{expectedEnvironment}'.");
        }

        // Errors are collected first so that one exception lists every misconfigured key.
        if (errors.Count > 0)
            throw new InvalidOperationException(
                "This CloudLicensingIntegration Core build has inconsistent endpoint configuration: " +
                string.Join(" ", errors));
    }

    private static void RequireHttpsHost(
        IConfiguration configuration,
        string key,
        string expectedHost,
        ICollection<string> errors)
    {
        var value = configuration[key];
        // The value must parse as an absolute URI with the https scheme and the expected host,
        // both compared ignoring case. A missing key, an http URL or a different host all fail.
        // Port and path are not checked.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(uri.Host, expectedHost, StringComparison.OrdinalIgnoreCase))
        {
            errors.Add($"{key} must use https://{expectedHost}.");
        }
    }
}
