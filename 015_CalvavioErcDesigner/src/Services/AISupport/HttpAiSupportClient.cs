/*
 * Sends chat requests to the AI service over HTTP and turns error responses into typed exceptions.
 * SendMessageAsync calls SendMessageCoreAsync, which gets a token from the access token provider,
 * builds the chat URI, attaches the bearer and diagnostic headers, and records timing in the
 * current AiRequestDiagnosticScope. ReadResponseAsync then checks the status: 401 or 403 clears
 * the shared Core token cache and throws, 429 with a rate-limit code throws
 * AiRateLimitedException, other failures throw AiServiceException, and success deserialises
 * AiChatResponse. With the Core token provider, a 401 or 403 first gets one retry with a fresh
 * token.
 */
namespace Calvavio.ErcDesigner.Services.AISupport;

using Calvavio.Cloud.Common;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;

public sealed class HttpAiSupportClient : IAiSupportClient, IDisposable
    {
        private readonly HttpClient _httpClient;
        /// <summary>
        /// When true, Dispose also disposes _httpClient; both baseUrl constructors set it, and an
        /// injected client defaults to false.
        /// </summary>
        private readonly bool _ownsHttpClient;
        private readonly IAiAccessTokenProvider _accessTokenProvider;

        public HttpAiSupportClient(string baseUrl)
            : this(
                new HttpClient
                {
                    BaseAddress = new Uri(baseUrl, UriKind.Absolute)
                },
                ownsHttpClient: true,
                accessTokenProvider: null)
        {
        }

        public HttpAiSupportClient(string baseUrl, IAiAccessTokenProvider accessTokenProvider)
            : this(
                new HttpClient
                {
                    BaseAddress = new Uri(baseUrl, UriKind.Absolute)
                },
                ownsHttpClient: true,
                accessTokenProvider)
        {
        }

        public HttpAiSupportClient(
            HttpClient httpClient,
            bool ownsHttpClient = false,
            IAiAccessTokenProvider accessTokenProvider = null)
        {
            _httpClient = httpClient;
            _ownsHttpClient = ownsHttpClient;
            // Without a provider, the null provider is used; a blank token then just means no
            // Authorization header.
            _accessTokenProvider = accessTokenProvider ?? NullAiAccessTokenProvider.Instance;
        }

        public async Task<AiChatResponse> SendMessageAsync(
            AiChatRequest request,
            CancellationToken cancellationToken)
        {
            HttpResponseMessage response = await SendMessageCoreAsync(request, cancellationToken);
            // The token may have been revoked before its cached expiry, so for the Core provider
            // the cache is cleared and the request is sent exactly once more. A second 401 or 403
            // reaches ReadResponseAsync, which throws.
            if ((response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden) &&
                _accessTokenProvider is CoreCloudAiAccessTokenProvider)
            {
                CoreCloudAiAccessTokenProvider.ClearCachedToken();
                // The first response is disposed here because only the retry is read.
                response.Dispose();
                using HttpResponseMessage retryResponse = await SendMessageCoreAsync(request, cancellationToken);
                return await ReadResponseAsync(retryResponse, cancellationToken);
            }

            using (response)
            {
                return await ReadResponseAsync(response, cancellationToken);
            }
        }

        /// <summary>
        /// Returns the response undisposed; the caller owns it. Any exception, including a token
        /// failure, is recorded as an HTTP failure and rethrown.
        /// </summary>
        private async Task<HttpResponseMessage> SendMessageCoreAsync(
            AiChatRequest request,
            CancellationToken cancellationToken)
        {
            AiRequestDiagnosticScope diagnostics = AiRequestDiagnosticScope.Current;
            // Without a diagnostic scope, the call number is 0 and all recording is skipped.
            int httpCallNumber = diagnostics?.BeginHttpCall() ?? 0;
            Stopwatch stopwatch = Stopwatch.StartNew();
            try
            {
                // Must run before ChatUri, because for the Core provider this call sets
                // AiServiceBaseUrl to the value read below.
                string accessToken = await _accessTokenProvider.GetAccessTokenAsync(cancellationToken);
                // Only the Core provider must produce a token; other providers may return none.
                if (string.IsNullOrWhiteSpace(accessToken) && _accessTokenProvider is CoreCloudAiAccessTokenProvider)
                {
                    throw new AiSupportCloudUnavailableException("AI_CLOUD_NOT_AVAILABLE");
                }
                // Gets the Core-supplied AI URL, or null for other providers, along with the
                // client's own BaseAddress.
                Uri requestUri = CloudAiEndpoint.ChatUri(
                    (_accessTokenProvider as CoreCloudAiAccessTokenProvider)?.AiServiceBaseUrl,
                    _httpClient.BaseAddress);

                using HttpRequestMessage httpRequest = new(HttpMethod.Post, requestUri)
                {
                    Content = JsonContent.Create(request)
                };
                if (!string.IsNullOrWhiteSpace(accessToken))
                {
                    httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                }

                if (diagnostics is not null)
                {
                    httpRequest.Headers.TryAddWithoutValidation(
                        "X-Calvavio-AI-Diagnostic-Id",
                        diagnostics.DiagnosticId);
                }

                HttpResponseMessage response = await _httpClient.SendAsync(httpRequest, cancellationToken);
                stopwatch.Stop();
                diagnostics?.RecordHttpResponse(
                    httpCallNumber,
                    (int)response.StatusCode,
                    stopwatch.ElapsedMilliseconds,
                    GetServerRequestId(response));
                return response;
            }
            catch (Exception exception)
            {
                stopwatch.Stop();
                diagnostics?.RecordHttpFailure(httpCallNumber, exception, stopwatch.ElapsedMilliseconds);
                throw;
            }
        }

        private static async Task<AiChatResponse> ReadResponseAsync(
            HttpResponseMessage response,
            CancellationToken cancellationToken)
        {
            // Read from the ambient scope, so this static method records into the same diagnostics
            // as the send.
            AiRequestDiagnosticScope diagnostics = AiRequestDiagnosticScope.Current;
            if (!response.IsSuccessStatusCode)
            {
                if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
                {
                    // Reached by the non-retry path or by a failed retry; the cache is cleared so
                    // the next call fetches a new token.
                    CoreCloudAiAccessTokenProvider.ClearCachedToken();
                    throw new AiSupportCloudUnavailableException(
                        $"AI_SERVICE_HTTP_{(int)response.StatusCode}",
                        response.RequestMessage?.RequestUri?.Host);
                }

                string body = await response.Content.ReadAsStringAsync(cancellationToken);
                var error = ReadError(body);
                diagnostics?.RecordServiceError((int)response.StatusCode, error.ErrorCode);
                // A 429 without one of these two codes, for example one with an unparseable body,
                // is thrown as a plain AiServiceException.
                if (response.StatusCode == HttpStatusCode.TooManyRequests &&
                    (string.Equals(error.ErrorCode, "ai_rate_limited", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(error.ErrorCode, "ai_provider_rate_limited", StringComparison.OrdinalIgnoreCase)))
                {
                    throw new AiRateLimitedException(
                        (int)response.StatusCode,
                        error.Message ?? "The temporary AI processing limit was reached.",
                        body,
                        ReadRetryAfter(response, error.RetryAfterSeconds),
                        error.ErrorCode);
                }
                throw new AiServiceException(
                    (int)response.StatusCode,
                    error.ErrorCode,
                    error.Message ?? $"AI service returned {(int)response.StatusCode}.",
                    body);
            }

            diagnostics?.SetPhaseFromProgress("Reading AI service response...");
            // A body of JSON null deserialises to null, which is reported below as an empty
            // response.
            AiChatResponse result = await response.Content.ReadFromJsonAsync<AiChatResponse>(cancellationToken);
            if (result is null)
            {
                throw new InvalidOperationException("AI service returned an empty response.");
            }

            diagnostics?.SetPhaseFromProgress("Processing AI response...");
            return result;
        }

        /// <summary>
        /// Checks the headers in this order and returns the first value of the first one present,
        /// or null when none are present.
        /// </summary>
        private static string GetServerRequestId(HttpResponseMessage response)
        {
            foreach (string headerName in new[] { "X-Request-ID", "Request-ID", "traceparent" })
            {
                if (response.Headers.TryGetValues(headerName, out IEnumerable<string> values))
                {
                    return values.FirstOrDefault();
                }
            }
            return null;
        }

        /// <summary>
        /// The header's delta comes first, then its date, then the body's retryAfterSeconds. A date
        /// 5 seconds in the past gives zero rather than a negative wait.
        /// </summary>
        private static TimeSpan? ReadRetryAfter(
            HttpResponseMessage response,
            int? retryAfterSeconds)
        {
            if (response.Headers.RetryAfter?.Delta is TimeSpan delta)
            {
                return delta;
            }
            if (response.Headers.RetryAfter?.Date is DateTimeOffset date)
            {
                TimeSpan remaining = date - DateTimeOffset.UtcNow;
                return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
            }
            return retryAfterSeconds is > 0 ? TimeSpan.FromSeconds(retryAfterSeconds.Value) : null;
        }

        /// <summary>
        /// Reads errorCode, falling back to the older "error" field when errorCode is missing or
        /// blank; each field is kept only if it has the expected JSON kind.
        /// </summary>
        private static (string ErrorCode, string Message, int? RetryAfterSeconds) ReadError(string body)
        {
            try
            {
                using System.Text.Json.JsonDocument doc = System.Text.Json.JsonDocument.Parse(body);
                System.Text.Json.JsonElement root = doc.RootElement;
                string errorCode = root.TryGetProperty("errorCode", out System.Text.Json.JsonElement codeEl) &&
                                   codeEl.ValueKind == System.Text.Json.JsonValueKind.String
                    ? codeEl.GetString()
                    : null;
                if (string.IsNullOrWhiteSpace(errorCode) &&
                    root.TryGetProperty("error", out System.Text.Json.JsonElement legacyEl) &&
                    legacyEl.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    errorCode = legacyEl.GetString();
                }
                string message = root.TryGetProperty("message", out System.Text.Json.JsonElement messageEl) &&
                                 messageEl.ValueKind == System.Text.Json.JsonValueKind.String
                    ? messageEl.GetString()
                    : null;
                int? retryAfter = root.TryGetProperty("retryAfterSeconds", out System.Text.Json.JsonElement retryEl) &&
                                  retryEl.TryGetInt32(out int seconds)
                    ? seconds
                    : null;
                return (errorCode, message, retryAfter);
            }
            catch (System.Text.Json.JsonException)
            {
                // A body that is not valid JSON, such as an empty or HTML body, yields all nulls,
                // so callers use their default messages.
                return (null, null, null);
            }
        }

        public void Dispose()
        {
            if (_ownsHttpClient)
            {
                _httpClient.Dispose();
            }
        }
    }
