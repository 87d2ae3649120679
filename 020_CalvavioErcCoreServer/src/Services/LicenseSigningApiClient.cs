/*
 * Requests a signature code for an encrypted offline-license payload by posting JSON to the
 * licensing service, and turns every outcome into a SignCodeApiResult instead of throwing for HTTP
 * or transport failures. Sending goes through a per-instance rate-limit cooldown helper. The
 * response is then checked for rate limiting, then success, then failure, in that order.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Calvavio.ErcCoreServer.Services;

public sealed class LicenseSigningApiClient : ILicenseSigningApiClient
{
    private readonly HttpClient _http;
    private readonly HttpRateLimitCooldown _rateLimitCooldown = new(null);

    public LicenseSigningApiClient(HttpClient http)
    {
        _http = http;
    }

    public async Task<SignCodeApiResult> GetSignatureCodeAsync(
        string encryptedPayloadD,
        bool allowRecouple,
        CancellationToken ct = default)
    {
        HttpResponseMessage resp;
        try
        {
            // The endpoint path is resolved against the HttpClient's BaseAddress by standard Uri
            // rules, and the recouple flag is sent as the integer 1 or 0.
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_http.BaseAddress!, "erc-certs/offline/sign-code"))
            {
                Content = JsonContent.Create(new DtoSignCodeRequest { D = encryptedPayloadD, Recouple = allowRecouple ? 1 : 0 })
            };
            resp = await _rateLimitCooldown.SendAsync(_http, request, "licensing", ct);
        }
        catch (Exception ex)
        {
            // Any exception from building or sending the request, cancellation included, becomes a
            // transport error that keeps only the message.
            return SignCodeApiResult.TransportError(ex.Message);
        }

        using var ownedResponse = resp;
        // A 429 is tested before the success check, and its body is read so the cooldown helper
        // can work out the wait from both response and text.
        if (resp.StatusCode == HttpStatusCode.TooManyRequests)
        {
            var raw = await resp.Content.ReadAsStringAsync(ct);
            return SignCodeApiResult.RateLimited(TimeSpan.FromSeconds(HttpRateLimitCooldown.RetryAfterSeconds(
                resp,
                raw)));
        }

        if (resp.IsSuccessStatusCode)
        {
            var dto = await resp.Content.ReadFromJsonAsync<DtoSignCodeResponse>(_json, ct);
            // A 2xx response without a non-blank code is reported as a protocol error, not a
            // success.
            if (dto is null || string.IsNullOrWhiteSpace(dto.Code))
                return SignCodeApiResult.ProtocolError("EMPTY_RESPONSE");

            return SignCodeApiResult.Success(dto.Code);
        }

        // An error body that fails to parse falls back to the generic "ERROR", and the HTTP status
        // is kept either way.
        try
        {
            var err = await resp.Content.ReadFromJsonAsync<DtoSignCodeError>(_json, ct);
            return SignCodeApiResult.Fail(err?.Error ?? "ERROR", resp.StatusCode);
        }
        catch
        {
            return SignCodeApiResult.Fail("ERROR", resp.StatusCode);
        }
    }

    /// <summary>
    /// Case-insensitive matching lets lower-case JSON names such as "code" and "error" bind to
    /// these properties.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new() { PropertyNameCaseInsensitive = true };

    private sealed class DtoSignCodeRequest
    {
        public string D { get; set; } = "";
        public int Recouple { get; set; } = 0;
    }

    private sealed class DtoSignCodeResponse
    {
        public string Code { get; set; } = "";
    }

    private sealed class DtoSignCodeError
    {
        public string Error { get; set; } = "";
    }
}
