/*
 * Wraps outbound HTTP sends so that a 429 from a remote authority is remembered, and later
 * matching requests get a locally built 429 without reaching the network. Cache keys combine the
 * caller's storage scope, the URI authority, and either the request path or a global bucket split
 * by whether an Authorization header is present. The gateway's policy field decides which of the
 * two keys stores a rejection. The retry time comes from Retry-After headers and a JSON
 * retryAfterSeconds value. Expired entries are ignored rather than removed.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Calvavio.ErcCoreServer.Services;

/// <summary>
/// Bounded outbound authority rejection cooldown, including limits that the
/// gateway returns on an endpoint or method the server did not enable locally.
/// </summary>
internal sealed class HttpRateLimitCooldown
{
    private readonly TimeProvider _time;
    /// <summary>
    /// Ordinal keys; each key holds the rejection that ends latest.
    /// </summary>
    private readonly ConcurrentDictionary<string, Rejection> _rejections = new(StringComparer.Ordinal);

    public HttpRateLimitCooldown(TimeProvider? time = null) => _time = time ?? TimeProvider.System;

    public async Task<HttpResponseMessage> SendAsync(
        HttpClient client,
        HttpRequestMessage request,
        string storageScope,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // GetLeftPart needs an absolute URI, so a relative RequestUri throws here.
        var scope = storageScope + "|" + request.RequestUri!.GetLeftPart(UriPartial.Authority);
        var route = scope + "|" + request.RequestUri.AbsolutePath;
        var global = scope + (request.Headers.Authorization is null
            ? "|global:anonymous"
            : "|global:authenticated");

        // The global key is checked first, so an active global block answers even when the route
        // also has one.
        foreach (var candidate in new[] { global, route })
        {
            if (_rejections.TryGetValue(candidate, out var active) && active.Until > _time.GetUtcNow())
                return active.Response(_time.GetUtcNow());
        }

        var response = await client.SendAsync(request, ct);
        if (response.StatusCode != HttpStatusCode.TooManyRequests)
            return response;

        var body = await response.Content.ReadAsStringAsync(ct);
        var now = _time.GetUtcNow();
        var error = ReadString(body, "error") ?? ReadString(body, "errorCode") ?? "RATE_LIMITED";
        // These limits are passed through without caching, so later calls still reach the network.
        if (error is "AI_MONTHLY_REQUEST_LIMIT_REACHED" or "AI_FAIR_USE_LIMIT_REACHED")
            return response;

        var policy = ReadString(body, "policy");
        var until = now.AddSeconds(RetryAfterSeconds(response, body, now));
        var entry = new Rejection(error, policy, until);
        // Cloud-global and cloud-anonymous policies block every path on the authority for that
        // authentication state; any other policy blocks only this path.
        var key = policy is "cloud-global" or "cloud-anonymous" ? global : route;
        // Keeps whichever entry ends later, so a shorter retry cannot cut an existing block short.
        _rejections.AddOrUpdate(key, entry, (_, previous) => previous.Until > until ? previous : entry);
        return response;
    }

    /// <summary>
    /// Header delta is used first, then the header date; a finite body value can only raise it.
    /// Example: header 5 and body 12.4 give ceil(12.4) = 13. No value gives 60, and a past date is
    /// clamped to 1.
    /// </summary>
    internal static int RetryAfterSeconds(
        HttpResponseMessage response,
        string body,
        DateTimeOffset? now = null)
    {
        var current = now ?? DateTimeOffset.UtcNow;
        double? seconds = response.Headers.RetryAfter?.Delta?.TotalSeconds;
        if (seconds is null)
        {
            var date = response.Headers.RetryAfter?.Date;
            seconds = date is null ? null : (date.Value - current).TotalSeconds;
        }

        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("retryAfterSeconds", out var value) &&
                value.ValueKind == JsonValueKind.Number &&
                value.TryGetDouble(out var body_) &&
                double.IsFinite(body_))
            {
                seconds = Math.Max(seconds ?? 0, body_);
            }
        }
        catch (JsonException)
        {
            // Headers or the bounded default carry the authority decision.
        }

        return (int)Math.Clamp(Math.Ceiling(seconds ?? 60), 1, int.MaxValue);
    }

    /// <summary>
    /// Returns the value only if it is a string of at most 100 ASCII letters, digits, hyphens or
    /// underscores; otherwise null, so callers fall back.
    /// </summary>
    internal static string? ReadString(string body, string name)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty(name, out var value) &&
                value.ValueKind == JsonValueKind.String &&
                value.GetString() is { Length: <= 100 } text &&
                text.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
            {
                return text;
            }
        }
        catch (JsonException)
        {
            // A non-Cloud local limit may return a non-JSON body.
        }
        return null;
    }

    private sealed record Rejection(string Error, string? Policy, DateTimeOffset Until)
    {
        public HttpResponseMessage Response(DateTimeOffset now)
        {
            // Rounds up and never goes below 1; for example, 2.3 seconds left gives 3.
            var seconds = (int)Math.Max(1, Math.Ceiling((Until - now).TotalSeconds));
            var response = new HttpResponseMessage(HttpStatusCode.TooManyRequests)
            {
                Content = JsonContent.Create(new { error = Error, policy = Policy, retryAfterSeconds = seconds, until = Until })
            };
            response.Headers.RetryAfter = new RetryConditionHeaderValue(TimeSpan.FromSeconds(seconds));
            return response;
        }
    }
}
