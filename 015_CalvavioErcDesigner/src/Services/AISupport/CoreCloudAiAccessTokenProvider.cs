/*
 * Gets and caches a bearer token for the cloud AI service by asking the connected Core server,
 * which also returns the AI service base URL and the token's expiry. GetAccessTokenAsync first
 * checks the Core connection, then reuses the static cache when it still fits, and otherwise posts
 * to Core and refreshes the cache. Error codes in the response are normalised, and ThrowTokenLimit
 * turns usage-limit and rate-limit codes into their own exceptions. The cache is static, so all
 * instances and HttpAiSupportClient's ClearCachedToken calls share one token.
 */
namespace Calvavio.ErcDesigner.Services.AISupport;

using Calvavio.Cloud.Common;
using Calvavio.ErcDesigner.CoreConnection;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.RegularExpressions;

public sealed class CoreCloudAiAccessTokenProvider : IAiAccessTokenProvider
    {
        /// <summary>
        /// Static, so one cached token is shared by every instance; it is valid only for the Core
        /// URL held in _cachedCoreBaseUrl.
        /// </summary>
        private static string _cachedToken;
        private static DateTime _cachedExpiresAtUtc;
        private static string _cachedCoreBaseUrl;
        private static string _cachedAiBaseUrl;

        /// <summary>
        /// Set on each GetAccessTokenAsync call that returns a token, either from the cache or from
        /// Core; it stays null if Core sent no URL.
        /// </summary>
        public string AiServiceBaseUrl { get; private set; }

        /// <summary>
        /// Resets every cached value, so the next GetAccessTokenAsync call must post to Core again.
        /// </summary>
        public static void ClearCachedToken()
        {
            _cachedToken = null;
            _cachedExpiresAtUtc = DateTime.MinValue;
            _cachedCoreBaseUrl = null;
            _cachedAiBaseUrl = null;
        }

        public async Task<string> GetAccessTokenAsync(CancellationToken cancellationToken)
        {
            // When no Core is connected, the cache is dropped, so a token from an earlier
            // connection is never reused.
            if (!ConnectionService.Instance.TryGetConnectedCoreBaseUrl(out string baseUrl))
            {
                ClearCachedToken();
                throw new AiSupportCloudUnavailableException("CORE_NOT_CONNECTED");
            }
            // A cached token is reused only if the Core URL matches (case-insensitively) and the
            // token has more than 30 seconds left; one that expires 20 seconds from now fails this
            // test and is fetched again.
            if (string.Equals(_cachedCoreBaseUrl, baseUrl, StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(_cachedToken) &&
                _cachedExpiresAtUtc > DateTime.UtcNow.AddSeconds(30))
            {
                AiServiceBaseUrl = _cachedAiBaseUrl!;
                return _cachedToken;
            }

            using HttpClient http = new() { BaseAddress = new Uri(baseUrl, UriKind.Absolute) };
            using HttpResponseMessage response = await http.PostAsJsonAsync(
                "api/CloudAuth/GetAiAccessTokenForDesigner",
                new DtoCloudAiTokenRequest(),
                cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                throw new AiSupportCloudUnavailableException(
                    $"CORE_AI_TOKEN_HTTP_{(int)response.StatusCode}",
                    new Uri(baseUrl).Authority);
            }
            DtoCloudAiTokenResponse? body = await response.Content.ReadFromJsonAsync<DtoCloudAiTokenResponse>(cancellationToken);
            if (body is null || !string.IsNullOrWhiteSpace(body.Error) || string.IsNullOrWhiteSpace(body.AccessToken))
            {
                string error = body?.Error;
                // A code from Core is kept only if it is 1 to 80 characters of uppercase letters,
                // digits and underscores; "ai_rate_limited" becomes AI_TOKEN_RESPONSE_INVALID.
                if (string.IsNullOrWhiteSpace(error) || error.Length > 80 || !Regex.IsMatch(error, "^[A-Z0-9_]+$"))
                {
                    error = "AI_TOKEN_RESPONSE_INVALID";
                }
                // Throws only for limit codes; any other code returns here and falls through to
                // the generic exception below.
                ThrowTokenLimit(error, body?.RetryAfterSeconds, body?.RetryAtUtc);
                throw new AiSupportCloudUnavailableException(error, new Uri(baseUrl).Authority);
            }
            // A missing URL is accepted and leaves AiServiceBaseUrl null; a URL that
            // CloudAiEndpoint.IsTrusted rejects fails before anything is cached.
            if (body.AiServiceBaseUrl is not null && !CloudAiEndpoint.IsTrusted(body.AiServiceBaseUrl))
            {
                throw new AiSupportCloudUnavailableException("AI_ENDPOINT_NOT_TRUSTED");
            }

            AiServiceBaseUrl = body.AiServiceBaseUrl;
            _cachedAiBaseUrl = AiServiceBaseUrl;
            _cachedToken = body.AccessToken;
            _cachedCoreBaseUrl = baseUrl;
            _cachedExpiresAtUtc = body.ExpiresAtUtc;
            return _cachedToken;
        }

        internal static void ThrowTokenLimit(
            string error,
            int? retryAfterSeconds,
            DateTime? retryAtUtc)
        {
            // RetryAtUtc wins when present; otherwise a positive RetryAfterSeconds of 90 gives now
            // plus 90 seconds, and zero, negative or missing gives null.
            DateTime? retryAt = retryAtUtc ??
                (retryAfterSeconds is > 0 ? DateTime.UtcNow.AddSeconds(retryAfterSeconds.Value) : null);
            if (error is "AI_MONTHLY_REQUEST_LIMIT_REACHED" or "AI_FAIR_USE_LIMIT_REACHED")
            {
                throw new AiUsageLimitException(error, retryAt);
            }
            // RetryAtUtc is not used for rate limits, only the positive seconds value, and the
            // status is always reported as 429.
            if (error is "AI_RATE_LIMITED" or "RATE_LIMITED")
            {
                TimeSpan? retryAfter = retryAfterSeconds is > 0
                    ? TimeSpan.FromSeconds(retryAfterSeconds.Value)
                    : null;
                throw new AiRateLimitedException(429,
                    "Cloud AI access is temporarily rate limited.",
                    null,
                    retryAfter,
                    "ai_rate_limited");
            }
        }

        /// <summary>
        /// Posted with both ids left null.
        /// </summary>
        private sealed class DtoCloudAiTokenRequest
        {
            public Guid? RoomId { get; set; }

            public Guid? InstallationId { get; set; }
        }

        private sealed class DtoCloudAiTokenResponse
        {
            public string AiServiceBaseUrl { get; set; }
            public string AccessToken { get; set; }
            public DateTime ExpiresAtUtc { get; set; }
            public string Error { get; set; }
            public int? RetryAfterSeconds { get; set; }
            public DateTime? RetryAtUtc { get; set; }
        }
    }
