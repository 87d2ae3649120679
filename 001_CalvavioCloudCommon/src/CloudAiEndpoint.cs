/*
 * Checks that a cloud URL is HTTPS on the default port with no user info, then maps its host to a
 * fixed assistant-service base URL. ChatUri prefers an endpoint advertised by Core, accepted only
 * when IsTrusted matches it exactly, over the configured one.
 */
namespace Calvavio.Cloud.Common;

/// <summary>
/// Derives the official AI Service endpoint from a TLS-verified cloud endpoint.
/// </summary>
public static class CloudAiEndpoint
{
    public static string? ForCloud(string cloudUrl)
    {
        // A relative URL, HTTP, an explicit non-default port or embedded credentials each yield
        // null.
        if (!Uri.TryCreate(cloudUrl, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || !uri.IsDefaultPort
            || !string.IsNullOrEmpty(uri.UserInfo))
        {
            return null;
        }

        return uri.Host.ToLowerInvariant() switch
        {
            "cloud.vendor.example" => "https://ai.vendor.example/",
            "cloud-staging.vendor.example" => "https://ai-staging.vendor.example/",
            _ => null,
        };
    }

    /// <summary>
    /// Exact string comparison, so different case or a missing trailing slash is rejected.
    /// </summary>
    public static bool IsTrusted(string url) =>
        url is "https://ai.vendor.example/"
            or "https://ai-staging.vendor.example/";

    /// <summary>
    /// Resolves the exact AI chat URI. A Core-advertised endpoint must be explicitly listed.
    /// The configured endpoint is only a legacy fallback when Core does not
    /// advertise an AI endpoint.
    /// </summary>
    public static Uri ChatUri(string? coreEndpoint, Uri configuredEndpoint)
    {
        if (coreEndpoint != null && !IsTrusted(coreEndpoint)) throw new InvalidOperationException("AI_ENDPOINT_NOT_TRUSTED");
        // Trusted bases end in a slash, so the path is appended beneath them.
        return new Uri(coreEndpoint == null ? configuredEndpoint : new Uri(coreEndpoint), "api/ai/chat");
    }
}
