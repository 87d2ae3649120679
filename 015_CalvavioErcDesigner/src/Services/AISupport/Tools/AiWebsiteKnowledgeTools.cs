/*
 * Reads a Knowledge Base over HTTP from the address in the AiSupport:KnowledgeBaseUrl setting and
 * answers two AI tools with JSON strings. The index lists the article links found on the base
 * page, and an article is returned as plain text with its tags removed. Both operations share one
 * HttpClient and the IsAllowed prefix check, which limits every fetched URL to the configured
 * address. Expected failures come back as {error, message} JSON instead of exceptions. GetIndex
 * and GetArticle are blocking wrappers with no cancellation.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;

namespace Calvavio.ErcDesigner.Services.AISupport.Tools;

/// <summary>
/// Answers Website_GetKnowledgeBaseIndex and Website_GetKnowledgeBaseArticle from the Knowledge
/// Base whose address the setting AiSupport:KnowledgeBaseUrl holds. The index lists the article
/// links found on that page; only URLs under that address are read as articles.
/// </summary>
internal static partial class AiWebsiteKnowledgeTools
{
    /// <summary>
    /// One static client serves every call; a 20-second timeout surfaces as TaskCanceledException,
    /// which both methods report as "unavailable".
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Read from configuration on every use rather than cached in this class.
    /// </summary>
    private static string? BaseUrl => RoomDirector.Instance.Configuration.GetValue<string>("AiSupport:KnowledgeBaseUrl");

    /// <summary>
    /// GetAwaiter().GetResult() blocks the caller and rethrows the original exception rather than
    /// an AggregateException.
    /// </summary>
    public static string GetIndex() => GetIndexAsync(CancellationToken.None).GetAwaiter().GetResult();

    public static string GetArticle(string? url) => GetArticleAsync(url, CancellationToken.None).GetAwaiter().GetResult();

    public static async Task<string> GetIndexAsync(CancellationToken cancellationToken)
    {
        string? baseUrl = BaseUrl;
        if (string.IsNullOrWhiteSpace(baseUrl))
            return Error("not_configured", "No Knowledge Base is configured for this Designer.");
        try
        {
            var root = new Uri(baseUrl);
            string html = await Http.GetStringAsync(root, cancellationToken);
            // Each href is resolved against the page address, so a relative link becomes absolute.
            // The pattern stops at '#', so an href that starts with '#' does not match.
            // GetLeftPart(Path) drops the query and fragment, and Distinct then merges the
            // results, so "/kb/a?x=1" and "/kb/a" give one entry.
            var articles = Link().Matches(html)
                .Select(match => Uri.TryCreate(root, match.Groups["href"].Value, out var uri) ? uri : null)
                .Where(uri => uri is not null && IsAllowed(uri))
                .Select(uri => uri!.GetLeftPart(UriPartial.Path))
                .Distinct()
                .ToArray();
            return JsonSerializer.Serialize(new { knowledgeBase = root.ToString(), articles });
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or UriFormatException)
        {
            // UriFormatException here comes from new Uri(baseUrl) when the setting is not a valid
            // absolute URI.
            return Error("unavailable", exception.Message);
        }
    }

    public static async Task<string> GetArticleAsync(string? url, CancellationToken cancellationToken)
    {
        // A null or relative url fails TryCreate and is rejected before any request is sent.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !IsAllowed(uri))
            return Error("not_allowed", "Use an exact article URL returned by Website_GetKnowledgeBaseIndex.");
        try
        {
            string html = await Http.GetStringAsync(uri, cancellationToken);
            // Script and style blocks are removed together with their content before the remaining
            // tags are stripped; in the other order their code would stay behind as text. Entities
            // are decoded only after tag removal, so a decoded "&lt;" is not taken for a tag.
            // Example: "<p>A&amp;B</p><script>x()</script>" becomes "A&B".
            string text = Tag().Replace(Script().Replace(html, " "), " ");
            text = System.Net.WebUtility.HtmlDecode(Space().Replace(text, " ")).Trim();
            return JsonSerializer.Serialize(new { url = uri.ToString(), content = text });
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            return Error("unavailable", exception.Message);
        }
    }

    private static bool IsAllowed(Uri uri)
    {
        string? baseUrl = BaseUrl;
        return !string.IsNullOrWhiteSpace(baseUrl)
            && uri.ToString().StartsWith(new Uri(baseUrl).ToString(), StringComparison.OrdinalIgnoreCase);
    }

    private static string Error(string error, string message) => JsonSerializer.Serialize(new { error, message });

    /// <summary>
    /// Captures an href value, in either quote style, up to the closing quote or the first '#'.
    /// </summary>
    [GeneratedRegex("href\\s*=\\s*[\"'](?<href>[^\"'#]+)", RegexOptions.IgnoreCase)]
    private static partial Regex Link();

    [GeneratedRegex("<(script|style)[^>]*>.*?</\\1>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex Script();

    [GeneratedRegex("<[^>]+>")]
    private static partial Regex Tag();

    [GeneratedRegex("\\s+")]
    private static partial Regex Space();
}
