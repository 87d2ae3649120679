/*
 * Connects this server to a cloud API through two credential modes: a device pairing flow that
 * ends in an installation access and refresh token pair, and an older interactive user login that
 * uses PKCE against a separate authority. Credentials, pending pairing, the legacy user session
 * and the room link are stored as data-protected JSON files in the core config directory. Whether
 * the installation session file exists decides which mode status, heartbeat and AI token calls
 * take. Installation heartbeats report game and license state and may then renew the online
 * license certificate behind a non-blocking lock and a retry timestamp. Most failures come back as
 * error code strings inside the result DTOs, not as exceptions.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Options;
using Calvavio.ErcBasics;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Types;
using Calvavio.Cloud.Common;
using Calvavio.Cloud.Common.Licensing;
using Calvavio.ErcControl.Services;
using Calvavio.ErcCoreServer.Dtos;
using Calvavio.Licensing.Offline;
using PhysicalDeviceFingerprintV2 = Calvavio.Cloud.Common.PhysicalDeviceFingerprintV2;

namespace Calvavio.ErcCoreServer.Services;

public sealed class CloudAuthService
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching on read. Every DTO
    /// below and every persisted state file relies on this, except TokenResponse, which pins
    /// snake_case names with attributes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Caps one whole GetStatusAsync call at five seconds, including any token refresh,
    /// subscription claim, retry or auto-link it triggers, because the limit is applied to a linked
    /// token source that every step shares.
    /// </summary>
    private static readonly TimeSpan StatusRequestTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Static, so every instance in the process shares it. It serializes load, refresh and save of
    /// the installation session; without it two callers could read the same near-expiry session and
    /// both post the same refresh token.
    /// </summary>
    private static readonly SemaphoreSlim InstallationRefreshLock = new(1, 1);
    /// <summary>
    /// Shared across instances; every outgoing cloud request, including token refreshes, is passed
    /// through it by SendCloudRequestAsync.
    /// </summary>
    private static readonly HttpRateLimitCooldown RateLimitCooldown = new();
    /// <summary>
    /// Keyed by the random OAuth state value from BeginLogin. Each entry holds the PKCE verifier,
    /// the redirect URI and a ten-minute expiry. CompleteLoginAsync removes an entry when it is
    /// used, and BeginLogin prunes expired ones.
    /// </summary>
    private static readonly ConcurrentDictionary<string, PendingLogin> PendingLogins = new();
    /// <summary>
    /// Resolved once, when the type is initialized, and sent in the version and user-agent headers
    /// of every device API request.
    /// </summary>
    private static readonly string ClientVersion = ResolveClientVersion();
    private readonly HttpClient _http;
    private readonly IDataProtector _protector;
    private readonly CloudAuthOptions _options;
    private readonly LicenseService _licenseService;
    private readonly ErcCoreService _ercCoreService;
    private readonly GameInfoService _gameInfoService;
    private readonly string _sessionPath;
    private readonly string _installationSessionPath;
    private readonly string _pairingPath;
    private readonly string _linkPath;
    /// <summary>
    /// Revision last reported by the cloud status or heartbeat. Compared with the stored
    /// certificate by LicenseRevisionChanged, and with _attemptedLicenseRevision to decide whether
    /// the retry wait is cleared.
    /// </summary>
    private string? _desiredLicenseRevision;
    /// <summary>
    /// Revision that was current when the last certificate request started. It is set before the
    /// request is sent, so it records attempts, not successes.
    /// </summary>
    private string? _attemptedLicenseRevision;
    /// <summary>
    /// Sent with every installation heartbeat as operationalCertificateStatus. It is set to
    /// CERTIFICATE_SYNC_FAILED on any renewal failure and cleared only by a renewal that passes
    /// local verification.
    /// </summary>
    private string? _licenseSyncError;
    /// <summary>
    /// Per-instance and acquired with a zero wait, so a renewal that is already running makes a
    /// concurrent attempt return at once instead of queueing behind it.
    /// </summary>
    private readonly SemaphoreSlim _licenseCertificateRenewalLock = new(1, 1);
    /// <summary>
    /// Earliest time of the next renewal attempt. MinValue means no wait; it is reset to MinValue
    /// when the revision changes or the cloud withdraws authorization.
    /// </summary>
    private DateTime _nextLicenseCertificateAttemptUtc = DateTime.MinValue;

    /// <summary>
    /// Prefers the informational version attribute, trimmed; if that is missing or blank it uses
    /// the assembly version, and if even that is absent it uses a fixed placeholder string, so the
    /// result is never null.
    /// </summary>
    private static string ResolveClientVersion()
    {
        var assembly = typeof(CloudAuthService).Assembly;
        var informationalVersion = assembly
            .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), inherit: false)
            .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
            .FirstOrDefault()?.InformationalVersion?.Trim();
        if (!string.IsNullOrWhiteSpace(informationalVersion)) return informationalVersion;

        return assembly.GetName().Version?.ToString() ?? "0.0.0.0+git.unknown";
    }

    /// <summary>
    /// The protector purpose string is fixed. Files protected under another purpose or key ring
    /// fail to unprotect, and every loader below then treats that file as absent. The directory is
    /// created here, before any load or save touches it.
    /// </summary>
    public CloudAuthService(
        HttpClient http,
        IDataProtectionProvider dataProtectionProvider,
        IOptions<CloudAuthOptions> options,
        LicenseService licenseService,
        ErcCoreService ercCoreService,
        GameInfoService gameInfoService)
    {
        _http = http;
        _protector = dataProtectionProvider.CreateProtector("Calvavio.Cloud.Auth.Session.v1");
        _options = options.Value;
        _licenseService = licenseService;
        _ercCoreService = ercCoreService;
        _gameInfoService = gameInfoService;
        var configDir = Path.Combine(BasicInfo.StorageBasePath, BasicInfo.CoreConfigDir);
        Directory.CreateDirectory(configDir);
        _sessionPath = Path.Combine(configDir, "calvavio-cloud-session.dat");
        _installationSessionPath = Path.Combine(configDir, "calvavio-cloud-installation.dat");
        _pairingPath = Path.Combine(configDir, "calvavio-cloud-pairing.dat");
        _linkPath = Path.Combine(configDir, "calvavio-cloud-room-link.dat");
    }

    /// <summary>
    /// Computed on every read from the configured cloud API base URL.
    /// </summary>
    public string AiServiceBaseUrl => CloudAiEndpoint.ForCloud(_options.CloudApiBaseUrl);
    /// <summary>
    /// The device API only needs the cloud base URL; the legacy user login also needs authority,
    /// audience and client id (see IsLegacyConfigured).
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(_options.CloudApiBaseUrl);

    /// <summary>
    /// Uses the installation session without forcing a refresh and sends one request with no retry
    /// on 401. A missing session gives CLOUD_INSTALLATION_NOT_LINKED; an error response gives the
    /// cloud's own error code or the fallback; a body that deserializes to null gives
    /// EMERGENCY_ELIGIBILITY_INVALID.
    /// </summary>
    public async Task<DtoEmergencyLicenseEligibility> GetEmergencyLicenseEligibilityAsync(CancellationToken ct)
    {
        try
        {
            // The refresh inside can throw HttpRequestException or a timeout; both reach the catch
            // blocks below and become CLOUD_UNAVAILABLE.
            var session = await GetValidInstallationSessionAsync(false, ct);
            if (session is null) return new DtoEmergencyLicenseEligibility { Error = "CLOUD_INSTALLATION_NOT_LINKED" };

            using var response = await SendInstallationRequestAsync(session, HttpMethod.Get, "license/emergency-certificates/eligibility", null, ct);
            var body = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode)
            {
                return new DtoEmergencyLicenseEligibility { Error = ExtractCloudError(body, "EMERGENCY_ELIGIBILITY_FAILED") };
            }
            var dto = JsonSerializer.Deserialize<EmergencyEligibilityDto>(body, JsonOptions);
            // Each subscription is copied field by field; a null status string becomes empty.
            return dto is null
                ? new DtoEmergencyLicenseEligibility { Error = "EMERGENCY_ELIGIBILITY_INVALID" }
                : new DtoEmergencyLicenseEligibility
                {
                    Success = true,
                    PhysicalDeviceId = dto.PhysicalDeviceId,
                    Subscriptions = dto.Subscriptions.Select(x => new DtoEmergencySubscriptionEligibility
                    {
                        SubscriptionId = x.SubscriptionId,
                        Status = x.Status ?? "",
                        CurrentPeriodEndsAtUtc = x.CurrentPeriodEndsAtUtc,
                        Allowance = x.Allowance,
                        Issued = x.Issued,
                        Remaining = x.Remaining,
                        IsBlocked = x.IsBlocked,
                        IsEligible = x.IsEligible
                    }).ToArray()
                };
        }
        catch (HttpRequestException ex) when (!ct.IsCancellationRequested)
        {
            Serilog.Log.Warning(ex, "Emergency license eligibility endpoint is unavailable.");
            return new DtoEmergencyLicenseEligibility { Error = "CLOUD_UNAVAILABLE" };
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            Serilog.Log.Warning(ex, "Emergency license eligibility request timed out.");
            return new DtoEmergencyLicenseEligibility { Error = "CLOUD_UNAVAILABLE" };
        }
    }

    /// <summary>
    /// Posts the chosen subscription and this machine's hardware id, then hands the returned
    /// certificate to the license service, which must accept it before success is reported. A
    /// certificate that is missing, and one the license service rejects locally, give different
    /// error codes.
    /// </summary>
    public async Task<DtoEmergencyLicenseResult> RequestEmergencyLicenseAsync(Guid subscriptionId, CancellationToken ct)
    {
        try
        {
            var session = await GetValidInstallationSessionAsync(false, ct);
            if (session is null) return new DtoEmergencyLicenseResult { Error = "CLOUD_INSTALLATION_NOT_LINKED" };

            using var response = await SendInstallationRequestAsync(
                session,
                HttpMethod.Post,
                "license/emergency-certificates",
                new { subscriptionId, hardwareId = _licenseService.CurrentHardwareId },
                ct);
            var body = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode)
            {
                return new DtoEmergencyLicenseResult { Error = ExtractCloudError(body, "EMERGENCY_CERTIFICATE_FAILED") };
            }

            var dto = JsonSerializer.Deserialize<EmergencyLicenseCertificateDto>(body, JsonOptions);
            // Must be initialized: when Certificate is null, the short-circuit skips the store
            // call, so the out value is never assigned.
            LicenseCertificateV2Issue issue = default;
            if (dto?.Certificate is not { } certificate ||
                !_licenseService.TryStoreEmergencyCertificate(certificate, out issue))
            {
                // A local rejection is named after the issue value, upper-cased; an issue that
                // prints as "Abc" gives EMERGENCY_CERTIFICATE_LOCAL_ABC.
                return new DtoEmergencyLicenseResult
                {
                    Error = dto?.Certificate is null
                        ? "EMERGENCY_CERTIFICATE_RESPONSE_INVALID"
                        : "EMERGENCY_CERTIFICATE_LOCAL_" + issue.ToString().ToUpperInvariant()
                };
            }

            return new DtoEmergencyLicenseResult
            {
                Success = true,
                NotAfterUtc = dto.NotAfterUtc.UtcDateTime,
                RemainingAfterIssuance = dto.RemainingAfterIssuance,
                Reused = dto.Reused
            };
        }
        catch (HttpRequestException ex) when (!ct.IsCancellationRequested)
        {
            Serilog.Log.Warning(ex, "Emergency license endpoint is unavailable.");
            return new DtoEmergencyLicenseResult { Error = "CLOUD_UNAVAILABLE" };
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            Serilog.Log.Warning(ex, "Emergency license request timed out.");
            return new DtoEmergencyLicenseResult { Error = "CLOUD_UNAVAILABLE" };
        }
    }
    /// <summary>
    /// The legacy user login needs all four values. Without them BeginLogin and CompleteLoginAsync
    /// refuse to run, and GetStatusAsync reports not logged in whenever no installation session
    /// exists.
    /// </summary>
    private bool IsLegacyConfigured =>
        !string.IsNullOrWhiteSpace(_options.Authority) &&
        !string.IsNullOrWhiteSpace(_options.Audience) &&
        !string.IsNullOrWhiteSpace(_options.ClientId) &&
        !string.IsNullOrWhiteSpace(_options.CloudApiBaseUrl);

    /// <summary>
    /// Starts an authorization-code login with PKCE. A random state and verifier are kept in
    /// PendingLogins for ten minutes, and only the S256 challenge goes into the authorize URL. The
    /// caller opens the URL and then hands the returned code and state to CompleteLoginAsync.
    /// </summary>
    public DtoCloudLoginStart BeginLogin(bool forceAccountSelection = false)
    {
        if (!IsLegacyConfigured)
        {
            return new DtoCloudLoginStart { IsConfigured = false, Error = "CLOUD_AUTH_NOT_CONFIGURED" };
        }

        // 32 random bytes become 43 base64url characters: 44 with one '=' of padding, which
        // Base64Url trims.
        var state = Base64Url(RandomNumberGenerator.GetBytes(32));
        var codeVerifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        // The challenge is base64url(SHA-256(ASCII bytes of the verifier)), which matches the S256
        // method named in the query.
        var codeChallenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(codeVerifier)));
        var redirectUri = _options.RedirectUri;
        // Expired entries are pruned only here and when they are looked up, so abandoned logins
        // stay in memory until the next BeginLogin call.
        CleanupExpiredPendingLogins();
        PendingLogins[state] = new PendingLogin(codeVerifier, redirectUri, DateTime.UtcNow.AddMinutes(10));

        // Trimming avoids a double slash when the configured authority ends with '/'.
        var authUrl = _options.Authority.TrimEnd('/');
        var query = new Dictionary<string, string>
        {
            ["client_id"] = _options.ClientId,
            ["response_type"] = "code",
            ["redirect_uri"] = redirectUri,
            ["scope"] = _options.Scope,
            ["audience"] = _options.Audience,
            ["state"] = state,
            ["code_challenge"] = codeChallenge,
            ["code_challenge_method"] = "S256"
        };

        // prompt=login together with max_age=0 asks the authority to ask for credentials again
        // instead of reusing an existing browser session.
        if (forceAccountSelection)
        {
            query["prompt"] = "login";
            query["max_age"] = "0";
        }

        var loginUrl = $"{authUrl}/authorize?{BuildQuery(query)}";

        return new DtoCloudLoginStart { IsConfigured = true, State = state, RedirectUri = redirectUri, AuthorizationUrl = loginUrl };
    }

    /// <summary>
    /// Starts device pairing. A fresh verifier stays on this machine in the protected pairing file,
    /// and only its SHA-256 challenge is sent, together with hardware id, fingerprint, activation
    /// key and a game snapshot. CompletePairingAsync later presents the verifier to prove that this
    /// machine started the pairing.
    /// </summary>
    public async Task<DtoCloudPairingStart> BeginPairingAsync(CancellationToken ct)
    {
        if (!IsConfigured) return new DtoCloudPairingStart { Error = "CLOUD_AUTH_NOT_CONFIGURED" };

        var activationKey = _licenseService.CloudPairingActivationKey;
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        var currentGame = _gameInfoService.GetGameInfo();
        using var request = CreateDeviceApiRequest(HttpMethod.Post, "installation-pairings");
        request.Content = JsonContent.Create(new
        {
            hardwareId = _licenseService.CurrentHardwareId,
            isPhysicalDeviceResetRequired = false,
            physicalDeviceFingerprint = _licenseService.CurrentPhysicalDeviceFingerprint,
            activationKey,
            challenge,
            label = Environment.MachineName,
            roomName = CurrentRoomName(),
            mode = _ercCoreService.ErcMode.ToString(),
            gameState = currentGame?.GameState.ToString(),
            isGameActive = IsGameActive(currentGame),
            gameProgress = CurrentGameProgress(currentGame),
            remainingSeconds = CurrentGameRemainingSeconds(currentGame)
        });

        // Declared outside the try so that the response can be disposed by the using block below,
        // after the catch blocks have turned send failures into early returns.
        HttpResponseMessage response;
        try
        {
            response = await SendCloudRequestAsync(request, ct);
        }
        catch (HttpRequestException ex)
        {
            Serilog.Log.Warning(ex, "Calvavio Cloud pairing start is unavailable.");
            return new DtoCloudPairingStart { Error = "CLOUD_UNAVAILABLE" };
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            Serilog.Log.Warning(ex, "Calvavio Cloud pairing start timed out.");
            return new DtoCloudPairingStart { Error = "CLOUD_UNAVAILABLE" };
        }

        using (response)
        {
            var body = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode)
            {
                Serilog.Log.Warning("Cloud pairing start failed Status={Status} Body={Body}", response.StatusCode, SafeBody(body));
                return new DtoCloudPairingStart { Error = ExtractCloudError(body, "PAIRING_START_FAILED") };
            }

            var dto = JsonSerializer.Deserialize<InstallationPairingStartDto>(body, JsonOptions);
            // All three codes are required; VerificationUri may be empty, because only the
            // complete URI is checked.
            if (dto is null || string.IsNullOrWhiteSpace(dto.DeviceCode) ||
                string.IsNullOrWhiteSpace(dto.UserCode) || string.IsNullOrWhiteSpace(dto.VerificationUriComplete))
            {
                return new DtoCloudPairingStart { Error = "PAIRING_START_RESPONSE_INVALID" };
            }

            // Overwrites any earlier pairing file, so only the most recently started pairing can
            // be completed.
            SavePairing(new CloudPairingSession
            {
                DeviceCode = dto.DeviceCode,
                Verifier = verifier,
                UserCode = dto.UserCode,
                VerificationUri = dto.VerificationUri,
                VerificationUriComplete = dto.VerificationUriComplete,
                ExpiresAtUtc = dto.ExpiresAtUtc,
                PollIntervalSeconds = Math.Clamp(dto.PollIntervalSeconds, 2, 30)
            });

            return new DtoCloudPairingStart
            {
                Success = true,
                UserCode = dto.UserCode,
                VerificationUri = dto.VerificationUri,
                VerificationUriComplete = dto.VerificationUriComplete,
                ExpiresAtUtc = dto.ExpiresAtUtc,
                PollIntervalSeconds = Math.Clamp(dto.PollIntervalSeconds, 2, 30)
            };
        }
    }

    /// <summary>
    /// One polling step of device pairing. Network errors and timeouts answer "pending" with the
    /// stored poll interval so the UI keeps polling. 429 and 202 are also pending; 403 and 410
    /// delete the pairing so a new one must be started; other errors keep it. Success persists the
    /// installation session and link, clears the pairing and legacy session, and then returns a
    /// fresh status.
    /// </summary>
    public async Task<DtoCloudPairingComplete> CompletePairingAsync(CancellationToken ct)
    {
        var pairing = LoadPairing();
        if (pairing is null) return new DtoCloudPairingComplete { Error = "PAIRING_NOT_STARTED" };
        // Expiry is checked against the locally stored time before any request, and an expired
        // pairing file is deleted.
        if (pairing.ExpiresAtUtc <= DateTime.UtcNow)
        {
            ClearPairing();
            return new DtoCloudPairingComplete { Error = "PAIRING_EXPIRED" };
        }

        using var request = CreateDeviceApiRequest(HttpMethod.Post, "installation-pairings/exchange");
        request.Content = JsonContent.Create(new { deviceCode = pairing.DeviceCode, verifier = pairing.Verifier });

        HttpResponseMessage response;
        try
        {
            response = await SendCloudRequestAsync(request, ct);
        }
        catch (HttpRequestException ex)
        {
            Serilog.Log.Warning(ex, "Calvavio Cloud pairing exchange is unavailable.");
            return new DtoCloudPairingComplete { IsPending = true, RetryAfterSeconds = pairing.PollIntervalSeconds };
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            Serilog.Log.Warning(ex, "Calvavio Cloud pairing exchange timed out.");
            return new DtoCloudPairingComplete { IsPending = true, RetryAfterSeconds = pairing.PollIntervalSeconds };
        }

        using (response)
        {
            var body = await response.Content.ReadAsStringAsync(ct);
            // Checked before the Accepted and generic failure branches, so a rate-limited poll is
            // reported as pending with the cooldown's retry delay, not as an error.
            if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
            {
                return new DtoCloudPairingComplete
                {
                    IsPending = true,
                    RetryAfterSeconds = HttpRateLimitCooldown.RetryAfterSeconds(response, body)
                };
            }

            if (response.StatusCode == System.Net.HttpStatusCode.Accepted)
            {
                var pending = JsonSerializer.Deserialize<PairingPendingDto>(body, JsonOptions);
                return new DtoCloudPairingComplete
                {
                    IsPending = true,
                    RetryAfterSeconds = Math.Clamp(pending?.RetryAfterSeconds ?? pairing.PollIntervalSeconds, 2, 30)
                };
            }

            if (!response.IsSuccessStatusCode)
            {
                var error = ExtractCloudError(body, "PAIRING_EXCHANGE_FAILED");
                // Only these two statuses discard the pairing; any other failure leaves it so the
                // same device code can be polled again.
                if (response.StatusCode is System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.Gone)
                    ClearPairing();
                return new DtoCloudPairingComplete { Error = error };
            }

            var token = JsonSerializer.Deserialize<InstallationTokenDto>(body, JsonOptions);
            // A token pair without both tokens, or with an empty installation or room id, is
            // rejected before anything is saved, so no partial session is ever written.
            if (token is null || string.IsNullOrWhiteSpace(token.AccessToken) ||
                string.IsNullOrWhiteSpace(token.RefreshToken) || token.InstallationId == Guid.Empty || token.RoomId == Guid.Empty)
            {
                return new DtoCloudPairingComplete { Error = "PAIRING_TOKEN_RESPONSE_INVALID" };
            }

            // Once this file exists, GetStatusAsync, heartbeats and AI token requests take the
            // installation path instead of the legacy user session.
            SaveInstallationSession(new CloudInstallationSession
            {
                AccessToken = token.AccessToken,
                RefreshToken = token.RefreshToken,
                AccessTokenExpiresAtUtc = token.AccessTokenExpiresAtUtc,
                RefreshTokenExpiresAtUtc = token.RefreshTokenExpiresAtUtc,
                InstallationId = token.InstallationId,
                RoomId = token.RoomId,
                RoomName = token.RoomName
            });
            SaveLink(new CloudRoomLink { RoomId = token.RoomId, RoomName = token.RoomName, InstallationId = token.InstallationId, LinkedAtUtc = DateTime.UtcNow });
            ClearPairing();
            // Drops any legacy user session, leaving the installation credential as the only one
            // on disk.
            ClearSession();
            // The first heartbeat may also renew the license certificate. Its failures are logged
            // and pairing still reports success. The catch-all handles anything the two narrower
            // catches don't.
            try { await SendInstallationHeartbeatAsync(ct); }
            catch (HttpRequestException ex) { Serilog.Log.Information(ex, "Initial Calvavio Cloud heartbeat after pairing is temporarily unavailable."); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                Serilog.Log.Information("Initial Calvavio Cloud heartbeat after pairing timed out.");
            }
            catch (Exception ex) { Serilog.Log.Warning(ex, "Initial Calvavio Cloud certificate refresh after pairing failed."); }
            // GetStatusAsync applies its own five-second limit, so this call is bounded even when
            // the cloud is slow.
            return new DtoCloudPairingComplete { Success = true, Status = await GetStatusAsync(ct) };
        }
    }

    /// <summary>
    /// Completes the legacy login by exchanging the code plus the stored PKCE verifier for tokens,
    /// saving them, trying to link this server, and returning status. Network exceptions from the
    /// token post are not caught here and reach the caller.
    /// </summary>
    public async Task<DtoCloudStatus> CompleteLoginAsync(DtoCloudLoginCompleteRequest request, CancellationToken ct)
    {
        if (!IsLegacyConfigured) return NotConfiguredStatus();

        // TryRemove makes each state usable once; a replay, an unknown state or a null state (""
        // never matches a generated 43-character state) returns LOGIN_STATE_EXPIRED. An expired
        // entry is removed in the same step.
        if (!PendingLogins.TryRemove(request.State ?? "", out var pending) || pending.ExpiresAtUtc < DateTime.UtcNow)
        {
            return new DtoCloudStatus { IsConfigured = true, Error = "LOGIN_STATE_EXPIRED" };
        }

        // A blank redirect URI from the caller falls back to the one used in the authorize
        // request; the token endpoint expects the two to match.
        var redirectUri = string.IsNullOrWhiteSpace(request.RedirectUri) ? pending.RedirectUri : request.RedirectUri;
        using var response = await _http.PostAsync(
            _options.Authority.TrimEnd('/') + "/oauth/token",
            new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["client_id"] = _options.ClientId,
                ["code"] = request.Code ?? "",
                ["code_verifier"] = pending.CodeVerifier,
                ["redirect_uri"] = redirectUri
            }), ct);

        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            Serilog.Log.Warning("Cloud login token exchange failed Status={Status} Body={Body}", response.StatusCode, SafeBody(body));
            return new DtoCloudStatus { IsConfigured = true, Error = "TOKEN_EXCHANGE_FAILED" };
        }

        var token = JsonSerializer.Deserialize<TokenResponse>(body, JsonOptions);
        if (token is null || string.IsNullOrWhiteSpace(token.AccessToken))
        {
            return new DtoCloudStatus { IsConfigured = true, Error = "TOKEN_RESPONSE_INVALID" };
        }

        // The expiry is floored at 60 seconds; expires_in of 0 or a missing value still gives now
        // plus 60 s. A missing refresh token is stored as "", which GetValidSessionAsync later
        // treats as not refreshable.
        var session = new CloudSession
        {
            AccessToken = token.AccessToken,
            RefreshToken = token.RefreshToken ?? "",
            ExpiresAtUtc = DateTime.UtcNow.AddSeconds(Math.Max(60, token.ExpiresIn))
        };
        SaveSession(session);
        // Linking failures are only logged inside; the login itself has already succeeded.
        await TryAutoLinkCurrentServerAsync(session.AccessToken, ct);
        return await GetStatusAsync(ct);
    }

    /// <summary>
    /// Status for either credential mode under a five-second cap. The installation mode is used
    /// whenever its session file exists; otherwise the legacy session is checked against the
    /// account endpoint. Network failures and timeouts give a status built from local files only
    /// (CloudUnavailableStatus), so a linked server is not shown as unlinked while the cloud is
    /// unreachable.
    /// </summary>
    public async Task<DtoCloudStatus> GetStatusAsync(CancellationToken ct)
    {
        if (!IsConfigured) return NotConfiguredStatus();

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(StatusRequestTimeout);
        var statusCt = timeout.Token;
        try
        {

        // Decided by the file's existence, not by whether it can be read, so an unreadable
        // installation file still selects the installation path.
        if (File.Exists(_installationSessionPath))
            return await GetInstallationStatusAsync(statusCt);

        if (!IsLegacyConfigured) return new DtoCloudStatus { IsConfigured = true, IsLoggedIn = false, IsLinked = false };

        var session = await GetValidSessionAsync(statusCt);
        // GetValidSessionAsync deletes the session file only when the refresh is definitely
        // rejected. A file that is still present means a transient failure and gives
        // "unavailable"; a missing file means logged out.
        if (session is null)
            return File.Exists(_sessionPath)
                ? CloudUnavailableStatus()
                : new DtoCloudStatus { IsConfigured = true, IsLoggedIn = false };

        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(_options.CloudApiBaseUrl), "me"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        using var response = await SendCloudRequestAsync(request, statusCt);
        var body = await response.Content.ReadAsStringAsync(statusCt);
        // A 401 from the account endpoint ends the legacy session locally; the next status call
        // reports not logged in.
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            ClearSession();
            return new DtoCloudStatus { IsConfigured = true, IsLoggedIn = false, Error = "CLOUD_SESSION_EXPIRED" };
        }

        if (!response.IsSuccessStatusCode)
        {
            Serilog.Log.Warning("Cloud status failed Status={Status} Body={Body}", response.StatusCode, SafeBody(body));
            return new DtoCloudStatus { IsConfigured = true, IsLoggedIn = true, Error = "CLOUD_STATUS_FAILED" };
        }

        var account = JsonSerializer.Deserialize<AccountDto>(body, JsonOptions);
        var entitlements = account?.Entitlements ?? [];
        var link = LoadLink();
        // With no local link the server tries to link itself once; the link is re-read afterwards
        // because that attempt writes it on success.
        if (link is null)
        {
            await TryAutoLinkCurrentServerAsync(session.AccessToken, statusCt);
            // TryAutoLinkCurrentServerAsync swallows every exception, including a timeout from
            // this token. Throwing here turns an expired five-second budget into the timeout catch
            // below instead of a status that silently lacks the link.
            statusCt.ThrowIfCancellationRequested();
            link = LoadLink();
        }

        return new DtoCloudStatus
        {
            IsConfigured = true,
            IsLoggedIn = true,
            IsLinked = link is not null,
            UsesLegacyUserSession = true,
            Email = account?.Email ?? "",
            DisplayName = account?.DisplayName ?? "",
            Entitlements = entitlements,
            HasDesignerAi = entitlements.Contains("DesignerAi", StringComparer.OrdinalIgnoreCase),
            LinkedRoomId = link?.RoomId,
            LinkedInstallationId = link?.InstallationId,
            LinkedRoomName = link?.RoomName ?? ""
        };
        }
        catch (HttpRequestException ex)
        {
            Serilog.Log.Warning(ex, "Calvavio Cloud status is unavailable.");
            return CloudUnavailableStatus();
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            Serilog.Log.Debug(ex,
                "Calvavio Cloud status request timed out; retaining the local Cloud link.");
            return CloudUnavailableStatus();
        }
    }

    /// <summary>
    /// Sends an installation heartbeat, which may renew the certificate, then reads status. Without
    /// an installation session the heartbeat returns at once and only the status call does work.
    /// </summary>
    public async Task<DtoCloudStatus> RefreshOnlineLicenseAsync(CancellationToken ct)
    {
        if (!IsConfigured) return NotConfiguredStatus();

        await SendInstallationHeartbeatAsync(ct);
        return await GetStatusAsync(ct);
    }

    /// <summary>
    /// Clears only the legacy user session and the room link; an installation session is kept. The
    /// returned URL is for the browser, so that the authority's own session can be ended too.
    /// </summary>
    public DtoCloudLogoutResponse Logout()
    {
        ClearSession();
        ClearLinkedRoom();
        return new DtoCloudLogoutResponse { Success = true, LogoutUrl = BuildAuth0LogoutUrl() };
    }

    /// <summary>
    /// Revokes the installation credential in the cloud before deleting local state. A 401 counts
    /// as already revoked. Any other failure status, network error or timeout returns an error and
    /// leaves every local file in place, so the unlink can be retried. Without a usable session,
    /// local state is cleared without contacting the cloud.
    /// </summary>
    public async Task<DtoCloudLogoutResponse> UnlinkAsync(CancellationToken ct)
    {
        try
        {
            if (await GetValidInstallationSessionAsync(false, ct) is { } session)
            {
                using var request = CreateDeviceApiRequest(HttpMethod.Post, "installation-auth/revoke");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
                using var response = await SendCloudRequestAsync(request, ct);
                if (!response.IsSuccessStatusCode && response.StatusCode != System.Net.HttpStatusCode.Unauthorized)
                {
                    var body = await response.Content.ReadAsStringAsync(ct);
                    Serilog.Log.Warning("Cloud installation revoke failed Status={Status} Body={Body}",
                        response.StatusCode, SafeBody(body));
                    return new DtoCloudLogoutResponse { Error = "CLOUD_UNLINK_FAILED" };
                }
            }
        }
        catch (HttpRequestException ex)
        {
            Serilog.Log.Warning(ex, "Cloud server could not be deleted.");
            return new DtoCloudLogoutResponse { Error = "CLOUD_UNAVAILABLE" };
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            Serilog.Log.Warning(ex, "Cloud server delete timed out.");
            return new DtoCloudLogoutResponse { Error = "CLOUD_UNAVAILABLE" };
        }

        // Order among these four deletes does not matter; after them GetStatusAsync reports not
        // logged in, and pairing must start over.
        ClearInstallationSession();
        ClearPairing();
        ClearSession();
        ClearLinkedRoom();
        return new DtoCloudLogoutResponse { Success = true };
    }
    /// <summary>
    /// Installation mode asks the device API for a token. Legacy mode posts the room and
    /// installation to the user API, filling them from the local link when the request omits the
    /// room. When a room id is given, the link is not read and the installation id may stay null.
    /// </summary>
    public async Task<DtoCloudAiTokenResponse> GetAiTokenForDesignerAsync(DtoCloudAiTokenRequest request, CancellationToken ct)
    {
        if (!IsConfigured) return new DtoCloudAiTokenResponse { Error = "CLOUD_AUTH_NOT_CONFIGURED" };

        if (File.Exists(_installationSessionPath))
        {
            try { return await GetAiTokenForInstallationAsync(ct); }
            catch (HttpRequestException ex)
            {
                Serilog.Log.Warning(ex, "Calvavio Cloud installation AI token endpoint is unavailable.");
                return new DtoCloudAiTokenResponse { Error = "CLOUD_UNAVAILABLE" };
            }
            catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
            {
                Serilog.Log.Warning(ex, "Calvavio Cloud installation AI token request timed out.");
                return new DtoCloudAiTokenResponse { Error = "CLOUD_UNAVAILABLE" };
            }
        }

        var session = await GetValidSessionAsync(ct);
        if (session is null) return new DtoCloudAiTokenResponse { Error = "CLOUD_NOT_LOGGED_IN" };

        var roomId = request.RoomId;
        var installationId = request.InstallationId;
        if (roomId is null)
        {
            var link = LoadLink();
            if (link is null) return new DtoCloudAiTokenResponse { Error = "CORE_NOT_LINKED_TO_CLOUD_ROOM" };
            roomId = link.RoomId;
            // ??= keeps an installation id the caller supplied; for example a request with no room
            // but installation X sends the linked room with X.
            installationId ??= link.InstallationId;
        }

        using var tokenRequest = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(_options.CloudApiBaseUrl), "ai/token"));
        tokenRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        tokenRequest.Content = JsonContent.Create(new { roomId, installationId });
        using var response = await SendCloudRequestAsync(tokenRequest, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            Serilog.Log.Warning("Cloud AI token failed Status={Status} Body={Body}", response.StatusCode, SafeBody(body));
            // Errors are mapped by CloudTokenError: 403 with the entitlement marker, rate-limit
            // codes with retry timing, everything else AI_TOKEN_FAILED.
            return CloudTokenError(response, body);
        }

        var token = JsonSerializer.Deserialize<AiTokenDto>(body, JsonOptions);
        return token is not null && !string.IsNullOrWhiteSpace(token.AccessToken)
            ? new DtoCloudAiTokenResponse { AccessToken = token.AccessToken, ExpiresAtUtc = token.ExpiresAtUtc }
            : new DtoCloudAiTokenResponse { Error = "AI_TOKEN_RESPONSE_INVALID" };
    }

    /// <summary>
    /// Legacy mode only. Not configured, not logged in, a failed response and a null body all give
    /// an empty list, so callers can't tell these cases apart.
    /// </summary>
    public async Task<IReadOnlyList<DtoCloudRoom>> GetRoomsAsync(CancellationToken ct)
    {
        if (!IsConfigured) return [];
        var session = await GetValidSessionAsync(ct);
        if (session is null) return [];
        return await GetRoomsAsync(session.AccessToken, ct);
    }

    /// <summary>
    /// Wraps the heartbeat so that, unless the caller cancelled, the license service receives a
    /// null renewal failure afterwards, including when the heartbeat threw, and after any failure
    /// code reported during the heartbeat.
    /// </summary>
    public async Task SendHeartbeatAsync(CancellationToken ct)
    {
        try
        {
            await SendHeartbeatCoreAsync(ct);
        }
        finally
        {
            if (!ct.IsCancellationRequested)
                _licenseService.ReportOnlineCertificateRenewalFailure(null);
        }
    }

    /// <summary>
    /// Installation mode sends the device heartbeat. Legacy mode re-posts the link request with an
    /// empty activation key, which refreshes the installation's reported state; its failure is
    /// logged, not thrown.
    /// </summary>
    private async Task SendHeartbeatCoreAsync(CancellationToken ct)
    {
        if (!IsConfigured) return;
        if (File.Exists(_installationSessionPath))
        {
            await SendInstallationHeartbeatAsync(ct);
            return;
        }
        var session = await GetValidSessionAsync(ct);
        if (session is null) return;

        var result = await LinkCurrentCoreAsync(session.AccessToken, null, null, Environment.MachineName, "", true, ct);
        if (!result.Success) Serilog.Log.Warning("Calvavio Cloud heartbeat failed: {Error}", result.Error);
    }

    public async Task<DtoCloudLinkRoomResponse> LinkThisCoreToRoomAsync(DtoCloudLinkRoomRequest request, CancellationToken ct)
    {
        if (!IsConfigured) return new DtoCloudLinkRoomResponse { Error = "CLOUD_AUTH_NOT_CONFIGURED" };
        var session = await GetValidSessionAsync(ct);
        if (session is null) return new DtoCloudLinkRoomResponse { Error = "CLOUD_NOT_LOGGED_IN" };

        // An empty GUID is sent as null instead of as a room id.
        return await LinkCurrentCoreAsync(
            session.AccessToken,
            request.RoomId == Guid.Empty ? null : request.RoomId,
            null,
            request.Label,
            _licenseService.CloudPairingActivationKey,
            true,
            ct);
    }

    /// <summary>
    /// Links this server with the caller's activation key and room name. Fallback is off, so claim
    /// errors are logged as warnings with the body. On success it looks up the linked room in the
    /// user's room list; Room stays null if the list lacks it or the lookup failed.
    /// </summary>
    public async Task<DtoCloudSetupRoomResponse> SetupRoomForDesignerAiAsync(DtoCloudSetupRoomRequest request, CancellationToken ct)
    {
        if (!IsConfigured) return new DtoCloudSetupRoomResponse { Error = "CLOUD_AUTH_NOT_CONFIGURED" };
        var session = await GetValidSessionAsync(ct);
        if (session is null) return new DtoCloudSetupRoomResponse { Error = "CLOUD_NOT_LOGGED_IN" };
        // Checked after the login check, so a logged-out caller sees CLOUD_NOT_LOGGED_IN even
        // without a key.
        if (string.IsNullOrWhiteSpace(request.ActivationKey)) return new DtoCloudSetupRoomResponse { Error = "ACTIVATION_KEY_REQUIRED" };

        var link = await LinkCurrentCoreAsync(
            session.AccessToken,
            null,
            request.RoomName,
            Environment.MachineName,
            request.ActivationKey,
            false,
            ct);

        if (!link.Success) return new DtoCloudSetupRoomResponse { Link = link, Error = link.Error };

        var rooms = await GetRoomsAsync(session.AccessToken, ct);
        var room = rooms.FirstOrDefault(x => x.Id == link.RoomId);
        var status = await GetStatusAsync(ct);
        return new DtoCloudSetupRoomResponse { Success = true, Room = room, Link = link, Status = status };
    }

    public void ClearLinkedRoom()
    {
        // Deleting only the link file leaves any credential, so status may then report logged in
        // but not linked.
        CloudStateFile.Delete(_linkPath);
    }

    /// <summary>
    /// Reads installation status, retrying once after a forced refresh on 401. If the cloud reports
    /// no active subscription and online certificates are off locally, it tries to claim one with
    /// the local activation key and reads status again. The cloud's room and installation then
    /// overwrite the local link, and an explicit withdrawal of authorization revokes the
    /// certificate.
    /// </summary>
    private async Task<DtoCloudStatus> GetInstallationStatusAsync(CancellationToken ct)
    {
        var session = await GetValidInstallationSessionAsync(false, ct);
        // The refresh deletes the file only on a definite rejection. A file still present means a
        // transient failure and gives "unavailable"; a missing file means the credential expired
        // or was revoked.
        if (session is null)
            return File.Exists(_installationSessionPath)
                ? CloudUnavailableStatus()
                : new DtoCloudStatus { IsConfigured = true, IsLoggedIn = false, IsLinked = false, Error = "INSTALLATION_CREDENTIAL_EXPIRED" };

        using var response = await SendInstallationRequestAsync(session, HttpMethod.Get, "installation-auth/status", null, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            session = await GetValidInstallationSessionAsync(true, ct);
            if (session is null)
                return File.Exists(_installationSessionPath)
                    ? CloudUnavailableStatus()
                    : new DtoCloudStatus { IsConfigured = true, IsLoggedIn = false, IsLinked = false, Error = "INSTALLATION_CREDENTIAL_REVOKED" };
            using var retry = await SendInstallationRequestAsync(session, HttpMethod.Get, "installation-auth/status", null, ct);
            body = await retry.Content.ReadAsStringAsync(ct);
            // The retry's failure is returned without logging its status or body.
            if (!retry.IsSuccessStatusCode) return new DtoCloudStatus { IsConfigured = true, IsLoggedIn = true, IsLinked = true, Error = "CLOUD_STATUS_FAILED" };
        }
        else if (!response.IsSuccessStatusCode)
        {
            Serilog.Log.Warning("Cloud installation status failed Status={Status} Body={Body}", response.StatusCode, SafeBody(body));
            return new DtoCloudStatus { IsConfigured = true, IsLoggedIn = true, IsLinked = true, Error = "CLOUD_STATUS_FAILED" };
        }

        var status = JsonSerializer.Deserialize<InstallationStatusDto>(body, JsonOptions);
        if (status is null) return new DtoCloudStatus { IsConfigured = true, IsLoggedIn = true, IsLinked = true, Error = "CLOUD_STATUS_INVALID" };
        var licenseLinkError = "";
        // A claim error is not fatal. It is passed out as LicenseLinkError while the status is
        // still returned.
        if (!status.HasActiveSubscription && !_licenseService.OnlineCertificateV2Enabled)
        {
            licenseLinkError = await TryClaimInstallationSubscriptionAsync(session, ct);
            if (string.IsNullOrWhiteSpace(licenseLinkError))
            {
                using var retry = await SendInstallationRequestAsync(session, HttpMethod.Get, "installation-auth/status", null, ct);
                if (retry.IsSuccessStatusCode)
                {
                    var retryBody = await retry.Content.ReadAsStringAsync(ct);
                    // A failed retry or a null body keeps the first status, so
                    // HasActiveSubscription may remain false even after a successful claim.
                    status = JsonSerializer.Deserialize<InstallationStatusDto>(retryBody, JsonOptions) ?? status;
                }
            }
        }
        // Rewritten on every successful status read, so the link file tracks the cloud's current
        // room name and ids.
        SaveLink(new CloudRoomLink
        {
            RoomId = status.RoomId,
            RoomName = status.RoomName,
            InstallationId = status.InstallationId,
            LinkedAtUtc = DateTime.UtcNow
        });
        ApplyOnlineLicenseAuthorization(status);
        return ToCloudStatus(status, licenseLinkError);
    }

    /// <summary>
    /// Reports this server's game and certificate state through the installation session, and on
    /// 401 refreshes and retries once. On a successful reply it records the license revision,
    /// applies any withdrawal of authorization, and then may renew the certificate unless
    /// authorization was explicitly refused. Refresh failures only log; other failure statuses log
    /// and leave license state untouched.
    /// </summary>
    private async Task SendInstallationHeartbeatAsync(CancellationToken ct)
    {
        CloudInstallationSession? session;
        try
        {
            // A refresh that fails transiently returns null here or throws; both end the heartbeat
            // quietly, so background scheduling doesn't see exceptions.
            session = await GetValidInstallationSessionAsync(false, ct);
        }
        catch (HttpRequestException ex)
        {
            Serilog.Log.Warning(ex, "Calvavio Cloud installation refresh is unavailable for heartbeat.");
            return;
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            Serilog.Log.Warning(ex, "Calvavio Cloud installation refresh timed out for heartbeat.");
            return;
        }
        if (session is null) return;

        var currentGame = _gameInfoService.GetGameInfo();
        var currentCertificate = _licenseService.GetAppliedOnlineCertificate();
        // Built once so that the 401 retry sends identical data. It carries the applied
        // certificate ids and the last sync error, which the cloud uses to see this machine's
        // certificate state.
        var heartbeat = new
        {
            isAppConfigurationContextEstablished = true,
            operationalCertificateId = currentCertificate.CertificateId,
            operationalCertificateProofId = currentCertificate.ProofId,
            operationalCertificateStatus = _licenseSyncError,
            hardwareId = _licenseService.CurrentHardwareId,
            isPhysicalDeviceResetRequired = false,
            physicalDeviceFingerprint = _licenseService.CurrentPhysicalDeviceFingerprint,
            label = Environment.MachineName,
            roomName = CurrentRoomName(),
            mode = _ercCoreService.ErcMode.ToString(),
            gameState = currentGame?.GameState.ToString(),
            isGameActive = IsGameActive(currentGame),
            gameProgress = CurrentGameProgress(currentGame),
            remainingSeconds = CurrentGameRemainingSeconds(currentGame)
        };
        using var response = await SendInstallationRequestAsync(session, HttpMethod.Post, "installation-auth/heartbeat", heartbeat, ct);
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            session = await GetValidInstallationSessionAsync(true, ct);
            if (session is null) return;
            using var retry = await SendInstallationRequestAsync(session, HttpMethod.Post, "installation-auth/heartbeat", heartbeat, ct);
            if (!retry.IsSuccessStatusCode)
            {
                Serilog.Log.Warning("Calvavio Cloud installation heartbeat retry failed: {Status}", retry.StatusCode);
                return;
            }

            var retryBody = await retry.Content.ReadAsStringAsync(ct);
            var retryStatus = JsonSerializer.Deserialize<InstallationStatusDto>(retryBody, JsonOptions);
            // Recording the revision before the renewal lets a revision change clear the retry
            // wait, so the renewal below can run right away.
            ObserveLicenseRevision(retryStatus);
            ApplyOnlineLicenseAuthorization(retryStatus);
            // != false is true for both true and null; only an explicit false skips renewal, which
            // matches ApplyOnlineLicenseAuthorization acting only on false.
            if (retryStatus?.OnlineLicenseCertificateAuthorized != false)
                await TryRenewOnlineLicenseCertificateAsync(session, ct);
            return;
        }

        if (!response.IsSuccessStatusCode)
        {
            Serilog.Log.Warning("Calvavio Cloud installation heartbeat failed: {Status}", response.StatusCode);
            return;
        }

        var responseBody = await response.Content.ReadAsStringAsync(ct);
        var status = JsonSerializer.Deserialize<InstallationStatusDto>(responseBody, JsonOptions);
        ObserveLicenseRevision(status);
        ApplyOnlineLicenseAuthorization(status);
        if (status?.OnlineLicenseCertificateAuthorized != false)
            await TryRenewOnlineLicenseCertificateAsync(session, ct);
    }

    /// <summary>
    /// Acts only on an explicit false; a null or missing status, or a null flag, means no change.
    /// Clearing the retry wait lets a renewal run as soon as authorization returns, and the stored
    /// online certificate is revoked at once.
    /// </summary>
    private void ApplyOnlineLicenseAuthorization(InstallationStatusDto? status)
    {
        if (status?.OnlineLicenseCertificateAuthorized != false) return;
        _nextLicenseCertificateAttemptUtc = DateTime.MinValue;
        var removed = _licenseService.RevokeOnlineCertificate(out var revokedCertificateId);
        Serilog.Log.Warning(
            "Cloud assignment no longer authorizes the online license certificate. CertificateId={CertificateId} Removed={Removed}",
            revokedCertificateId, removed);
    }

    /// <summary>
    /// Asks the license service whether the stored certificate lacks the last revision the cloud
    /// reported; what counts as a mismatch is up to that service.
    /// </summary>
    private bool LicenseRevisionChanged => _licenseService.NeedsOnlineCertificateRevision(_desiredLicenseRevision);

    /// <summary>
    /// Stores the revision from the latest status, null included. When it differs from the revision
    /// of the last attempt, the retry wait is cleared; for example, after an attempt under "r1", a
    /// status with "r2" allows an immediate renewal.
    /// </summary>
    private void ObserveLicenseRevision(InstallationStatusDto? status)
    {
        _desiredLicenseRevision = status?.LicenseRevision;
        if (_attemptedLicenseRevision != _desiredLicenseRevision)
            _nextLicenseCertificateAttemptUtc = DateTime.MinValue;
    }

    /// <summary>
    /// Requests a new online certificate when the revision changed or the license service says
    /// renewal is due, no sooner than _nextLicenseCertificateAttemptUtc, and never concurrently.
    /// The retry wait is set before sending, so failures also wait. On 401 it refreshes and retries
    /// once. Failures record a sync error and report a code; the license service must verify the
    /// certificate before success clears the error.
    /// </summary>
    private async Task TryRenewOnlineLicenseCertificateAsync(
        CloudInstallationSession session,
        CancellationToken ct)
    {
        if ((!LicenseRevisionChanged && !_licenseService.ShouldRenewOnlineCertificate()) ||
            DateTime.UtcNow < _nextLicenseCertificateAttemptUtc ||
            !await _licenseCertificateRenewalLock.WaitAsync(0, ct))
        {
            return;
        }

        // The lock is released in this try's finally; the early return above happens before the
        // lock is taken, so nothing is released there.
        try
        {
            // A lock wait can outlive the original decision. Re-check immediately before issuing.
            if ((!LicenseRevisionChanged && !_licenseService.ShouldRenewOnlineCertificate()) ||
                DateTime.UtcNow < _nextLicenseCertificateAttemptUtc)
            {
                return;
            }

            _attemptedLicenseRevision = _desiredLicenseRevision;
            // Checked after the attempted revision is recorded. If a revision mismatch is still
            // pending, the next try waits 30 s; routine renewal waits 300 s. So an attempt at time
            // T blocks others until T+30 s or T+5 min.
            _nextLicenseCertificateAttemptUtc = DateTime.UtcNow.AddSeconds(LicenseRevisionChanged ? 30 : 300);
            using var response = await SendInstallationRequestAsync(
                session,
                HttpMethod.Post,
                "license/certificates",
                new { hardwareId = _licenseService.CurrentHardwareId },
                ct);
            var body = await response.Content.ReadAsStringAsync(ct);
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                // A forced refresh that returns null covers both a rejected credential and a
                // transient refresh failure; both are reported as
                // INSTALLATION_SESSION_UNAVAILABLE.
                session = await GetValidInstallationSessionAsync(true, ct);
                if (session is null)
                {
                    _licenseSyncError = "CERTIFICATE_SYNC_FAILED";
                    _licenseService.ReportOnlineCertificateRenewalFailure("INSTALLATION_SESSION_UNAVAILABLE");
                    return;
                }
                using var retry = await SendInstallationRequestAsync(session, HttpMethod.Post, "license/certificates", new
                {
                    hardwareId = _licenseService.CurrentHardwareId
                }, ct);
                body = await retry.Content.ReadAsStringAsync(ct);
                if (!retry.IsSuccessStatusCode)
                {
                    var retryError = ExtractCloudError(body, "LICENSE_CERTIFICATE_RENEWAL_FAILED");
                    _licenseSyncError = "CERTIFICATE_SYNC_FAILED";
                    _licenseService.ReportOnlineCertificateRenewalFailure(retryError);
                    Serilog.Log.Information("Cloud certificate v2 renewal is not available. Status={Status} Error={Error}",
                        retry.StatusCode, retryError);
                    return;
                }
            }
            else if (!response.IsSuccessStatusCode)
            {
                var error = ExtractCloudError(body, "LICENSE_CERTIFICATE_RENEWAL_FAILED");
                _licenseSyncError = "CERTIFICATE_SYNC_FAILED";
                _licenseService.ReportOnlineCertificateRenewalFailure(error);
                Serilog.Log.Information("Cloud certificate v2 renewal is not available. Status={Status} Error={Error}",
                    response.StatusCode, error);
                return;
            }

            var dto = JsonSerializer.Deserialize<OnlineLicenseCertificateDto>(body, JsonOptions);
            LicenseCertificateV2Issue issue = default;
            // A missing kind is stored as "online". The license service verifies the certificate
            // locally and may reject it with an issue value, which is logged.
            if (dto?.Certificate is null || !_licenseService.TryStoreOnlineCertificate(
                    dto.Certificate, dto.RenewAfterUtc, out issue,
                    dto.LicenseRevision, dto.CertificateKind ?? "online"))
            {
                _licenseSyncError = "CERTIFICATE_SYNC_FAILED";
                _licenseService.ReportOnlineCertificateRenewalFailure("LICENSE_CERTIFICATE_INVALID_RESPONSE");
                Serilog.Log.Error("Cloud certificate v2 response failed local verification. Issue={Issue}",
                    dto?.Certificate is null ? "InvalidResponse" : issue.ToString());
                return;
            }

            _licenseSyncError = null;
            Serilog.Log.Information("Cloud certificate v2 renewed locally. ValidUntilUtc={ValidUntilUtc}",
                dto.Certificate.Claims.NotAfterUtc);
        }
        catch (HttpRequestException ex)
        {
            _licenseSyncError = "CERTIFICATE_SYNC_FAILED";
            _licenseService.ReportOnlineCertificateRenewalFailure("LICENSE_CERTIFICATE_CONNECTION_FAILED");
            Serilog.Log.Information(ex, "Cloud certificate v2 renewal is temporarily unavailable.");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            _licenseSyncError = "CERTIFICATE_SYNC_FAILED";
            _licenseService.ReportOnlineCertificateRenewalFailure("LICENSE_CERTIFICATE_TIMEOUT");
            Serilog.Log.Information("Cloud certificate v2 renewal timed out.");
        }
        finally
        {
            _licenseCertificateRenewalLock.Release();
        }
    }

    /// <summary>
    /// Same shape as the other installation calls: get a session without forcing a refresh, post an
    /// empty JSON object, and on 401 force a refresh and retry once. A null session after the
    /// forced refresh counts as revoked; other failures go through CloudTokenError.
    /// </summary>
    private async Task<DtoCloudAiTokenResponse> GetAiTokenForInstallationAsync(CancellationToken ct)
    {
        CloudInstallationSession? session;
        try
        {
            session = await GetValidInstallationSessionAsync(false, ct);
        }
        catch (HttpRequestException ex)
        {
            Serilog.Log.Warning(ex, "Calvavio Cloud installation refresh is unavailable for AI.");
            return new DtoCloudAiTokenResponse { Error = "CLOUD_UNAVAILABLE" };
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            Serilog.Log.Warning(ex, "Calvavio Cloud installation refresh timed out for AI.");
            return new DtoCloudAiTokenResponse { Error = "CLOUD_UNAVAILABLE" };
        }
        // Null covers both a deleted credential and a transient refresh failure that left the file
        // in place; both report not linked.
        if (session is null)
            return new DtoCloudAiTokenResponse { Error = "CORE_NOT_LINKED_TO_CLOUD_ROOM" };

        using var response = await SendInstallationRequestAsync(session, HttpMethod.Post, "installation-auth/ai-token", new { }, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            session = await GetValidInstallationSessionAsync(true, ct);
            if (session is null) return new DtoCloudAiTokenResponse { Error = "INSTALLATION_CREDENTIAL_REVOKED" };
            using var retry = await SendInstallationRequestAsync(session, HttpMethod.Post, "installation-auth/ai-token", new { }, ct);
            body = await retry.Content.ReadAsStringAsync(ct);
            if (!retry.IsSuccessStatusCode) return CloudTokenError(retry, body);
        }
        else if (!response.IsSuccessStatusCode)
        {
            return CloudTokenError(response, body);
        }

        var token = JsonSerializer.Deserialize<AiTokenDto>(body, JsonOptions);
        return token is not null && !string.IsNullOrWhiteSpace(token.AccessToken)
            ? new DtoCloudAiTokenResponse { AccessToken = token.AccessToken, ExpiresAtUtc = token.ExpiresAtUtc }
            : new DtoCloudAiTokenResponse { Error = "AI_TOKEN_RESPONSE_INVALID" };
    }

    /// <summary>
    /// Adds the bearer token and a JSON body when content is non-null. The request is disposed when
    /// this method returns; the response is not, so every caller disposes it with using.
    /// </summary>
    private async Task<HttpResponseMessage> SendInstallationRequestAsync(
        CloudInstallationSession session, HttpMethod method, string relativeUri, object? content, CancellationToken ct)
    {
        using var request = CreateDeviceApiRequest(method, relativeUri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        if (content is not null) request.Content = JsonContent.Create(content);
        return await SendCloudRequestAsync(request, ct);
    }

    /// <summary>
    /// Every cloud call funnels through the shared cooldown, which receives the installation
    /// session path with each request.
    /// </summary>
    private Task<HttpResponseMessage> SendCloudRequestAsync(HttpRequestMessage request, CancellationToken ct) =>
        RateLimitCooldown.SendAsync(_http, request, _installationSessionPath, ct);

    /// <summary>
    /// Returns "" on success and otherwise an error code (the cloud's own or
    /// LICENSE_AUTO_LINK_FAILED), which GetInstallationStatusAsync exposes as LicenseLinkError. No
    /// local key means no request is made.
    /// </summary>
    private async Task<string> TryClaimInstallationSubscriptionAsync(
        CloudInstallationSession session,
        CancellationToken ct)
    {
        var activationKey = _licenseService.CurrentActivationKey;
        if (string.IsNullOrWhiteSpace(activationKey)) return "LOCAL_ACTIVATION_KEY_NOT_AVAILABLE";
        using var response = await SendInstallationRequestAsync(
            session,
            HttpMethod.Post,
            "installation-auth/claim-subscription",
            new { activationKey },
            ct);
        if (response.IsSuccessStatusCode) return string.Empty;
        var body = await response.Content.ReadAsStringAsync(ct);
        var error = ExtractCloudError(body, "LICENSE_AUTO_LINK_FAILED");
        Serilog.Log.Information(
            "Automatic installation license link did not complete. Status={Status} Error={Error}",
            response.StatusCode, error);
        return error;
    }

    /// <summary>
    /// Returns a session whose access token is valid for more than two more minutes, refreshing
    /// first when needed or when forced. A missing or expired refresh token, or a 400/401 from the
    /// refresh, deletes both the session and the link. Other failure statuses keep the files and
    /// return null, which callers read as transient by checking that the file still exists.
    /// </summary>
    private async Task<CloudInstallationSession?> GetValidInstallationSessionAsync(bool forceRefresh, CancellationToken ct)
    {
        // The whole load-refresh-save runs under the static lock, so a second caller waits and
        // then loads the already-rotated tokens.
        await InstallationRefreshLock.WaitAsync(ct);
        try
        {
            var session = LoadInstallationSession();
            if (session is null) return null;
            // Two-minute margin: a token expiring in 90 s is refreshed now, one expiring in 3 min
            // is reused.
            if (!forceRefresh && session.AccessTokenExpiresAtUtc > DateTime.UtcNow.AddMinutes(2)) return session;
            if (string.IsNullOrWhiteSpace(session.RefreshToken) ||
                session.RefreshTokenExpiresAtUtc <= DateTime.UtcNow)
            {
                ClearInstallationSession();
                ClearLinkedRoom();
                return null;
            }

            using var request = CreateDeviceApiRequest(HttpMethod.Post, "installation-pairings/refresh");
            request.Content = JsonContent.Create(new { refreshToken = session.RefreshToken });
            using var response = await SendCloudRequestAsync(request, ct);
            var body = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode)
            {
                Serilog.Log.Warning("Cloud installation refresh failed Status={Status} Body={Body}", response.StatusCode, SafeBody(body));
                if (response.StatusCode is System.Net.HttpStatusCode.BadRequest or
                    System.Net.HttpStatusCode.Unauthorized)
                {
                    ClearInstallationSession();
                    ClearLinkedRoom();
                }
                return null;
            }

            var token = JsonSerializer.Deserialize<InstallationTokenDto>(body, JsonOptions);
            if (token is null || string.IsNullOrWhiteSpace(token.AccessToken) ||
                string.IsNullOrWhiteSpace(token.RefreshToken))
            {
                // Only the session file is removed here; the link file survives, unlike the two
                // rejection branches above.
                ClearInstallationSession();
                return null;
            }

            // Every field is replaced from the refresh reply, including ids and room name, and the
            // rotated refresh token is saved before returning.
            session.AccessToken = token.AccessToken;
            session.RefreshToken = token.RefreshToken;
            session.AccessTokenExpiresAtUtc = token.AccessTokenExpiresAtUtc;
            session.RefreshTokenExpiresAtUtc = token.RefreshTokenExpiresAtUtc;
            session.InstallationId = token.InstallationId;
            session.RoomId = token.RoomId;
            session.RoomName = token.RoomName;
            SaveInstallationSession(session);
            return session;
        }
        finally
        {
            InstallationRefreshLock.Release();
        }
    }

    /// <summary>
    /// In installation mode logged-in and linked both mirror the cloud's IsLinked flag. A null
    /// entitlement list becomes empty and a null display name becomes "".
    /// </summary>
    private static DtoCloudStatus ToCloudStatus(
        InstallationStatusDto status,
        string licenseLinkError = "") => new()
    {
        IsConfigured = true,
        IsLoggedIn = status.IsLinked,
        IsLinked = status.IsLinked,
        UsesLegacyUserSession = false,
        HasDesignerAi = status.HasDesignerAi,
        LinkedRoomId = status.RoomId,
        LinkedInstallationId = status.InstallationId,
        LinkedRoomName = status.RoomName,
        Email = status.AccountEmail,
        DisplayName = status.AccountDisplayName ?? "",
        LicenseLinkError = licenseLinkError,
        Entitlements = status.Entitlements ?? []
    };

    /// <summary>
    /// Legacy counterpart of the installation refresh, using the same two-minute margin. A session
    /// without a refresh token is deleted. A 400/401 refresh deletes it, while other failures keep
    /// it so GetStatusAsync can report "unavailable". A reply without a new refresh token keeps the
    /// old one, and the new expiry is floored at 60 seconds.
    /// </summary>
    private async Task<CloudSession?> GetValidSessionAsync(CancellationToken ct)
    {
        var session = LoadSession();
        if (session is null) return null;
        if (session.ExpiresAtUtc > DateTime.UtcNow.AddMinutes(2)) return session;
        if (string.IsNullOrWhiteSpace(session.RefreshToken)) { ClearSession(); return null; }

        using var refreshRequest = new HttpRequestMessage(HttpMethod.Post, _options.Authority.TrimEnd('/') + "/oauth/token")
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["client_id"] = _options.ClientId,
                ["refresh_token"] = session.RefreshToken
            })
        };
        using var response = await SendCloudRequestAsync(refreshRequest, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            Serilog.Log.Warning("Cloud refresh failed Status={Status} Body={Body}", response.StatusCode, SafeBody(body));
            if (response.StatusCode is System.Net.HttpStatusCode.BadRequest or System.Net.HttpStatusCode.Unauthorized)
            {
                ClearSession();
            }
            return null;
        }
        var token = JsonSerializer.Deserialize<TokenResponse>(body, JsonOptions);
        if (token is null || string.IsNullOrWhiteSpace(token.AccessToken))
        {
            ClearSession();
            return null;
        }

        session.AccessToken = token.AccessToken;
        // Keeps the stored refresh token when the authority omits it from the refresh reply.
        session.RefreshToken = string.IsNullOrWhiteSpace(token.RefreshToken) ? session.RefreshToken : token.RefreshToken;
        session.ExpiresAtUtc = DateTime.UtcNow.AddSeconds(Math.Max(60, token.ExpiresIn));
        SaveSession(session);
        return session;
    }

    private async Task<IReadOnlyList<DtoCloudRoom>> GetRoomsAsync(string accessToken, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(_options.CloudApiBaseUrl), "rooms"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await SendCloudRequestAsync(request, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            Serilog.Log.Warning("Cloud room lookup failed Status={Status} Body={Body}", response.StatusCode, SafeBody(body));
            return [];
        }

        // A body of JSON null gives an empty list instead of null.
        return JsonSerializer.Deserialize<List<DtoCloudRoom>>(body, JsonOptions) ?? [];
    }

    /// <summary>
    /// Every exception is swallowed, timeouts included, so a login or status call still completes
    /// when linking fails. GetStatusAsync checks its token right after calling this for that
    /// reason.
    /// </summary>
    private async Task TryAutoLinkCurrentServerAsync(string accessToken, CancellationToken ct)
    {
        try
        {
            await LinkCurrentCoreAsync(accessToken, null, null, Environment.MachineName, _licenseService.CloudPairingActivationKey, true, ct);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Automatic Calvavio Cloud server link failed.");
        }
    }

    /// <summary>
    /// Links this installation to a room with a user token, sending identity, game snapshot and an
    /// optional activation key, and saves the returned room and installation as the local link. It
    /// requires a room and installation with non-empty ids. Failures return the cloud's error code
    /// or INSTALLATION_LINK_FAILED.
    /// </summary>
    private async Task<DtoCloudLinkRoomResponse> LinkCurrentCoreAsync(
        string accessToken,
        Guid? roomId,
        string? roomName,
        string label,
        string? activationKey,
        bool allowLocalOnlyFallback,
        CancellationToken ct)
    {
        // Blank label falls back to the machine name and others are trimmed; blank room name falls
        // back to that label. For example label "  Lobby " with no room name sends "Lobby" for
        // both.
        var installationLabel = string.IsNullOrWhiteSpace(label) ? Environment.MachineName : label.Trim();
        var linkedRoomName = string.IsNullOrWhiteSpace(roomName) ? installationLabel : roomName.Trim();
        var currentGame = _gameInfoService.GetGameInfo();
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(_options.CloudApiBaseUrl), "installations/link"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Content = JsonContent.Create(new
        {
            roomId,
            roomName = linkedRoomName,
            hardwareId = _licenseService.CurrentHardwareId,
            isPhysicalDeviceResetRequired = false,
            physicalDeviceFingerprint = _licenseService.CurrentPhysicalDeviceFingerprint,
            label = installationLabel,
            roomDisplayName = CurrentRoomName(),
            mode = _ercCoreService.ErcMode.ToString(),
            gameState = currentGame?.GameState.ToString(),
            isGameActive = IsGameActive(currentGame),
            gameProgress = CurrentGameProgress(currentGame),
            remainingSeconds = CurrentGameRemainingSeconds(currentGame),
            activationKey = activationKey ?? ""
        });

        using var response = await SendCloudRequestAsync(request, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            var error = ExtractCloudError(body, "INSTALLATION_LINK_FAILED");
            // Both branches return the same error. This one only changes logging: with a key and
            // fallback allowed, these two claim errors are logged as information, without the
            // body.
            if (allowLocalOnlyFallback && !string.IsNullOrWhiteSpace(activationKey) &&
                error is "CLAIM_NOT_FOUND" or "SUBSCRIPTION_ALREADY_CLAIMED")
            {
                Serilog.Log.Information(
                    "Cloud license auto-claim failed with {Error}; Calvavio Server was not linked to Cloud.", error);
                return new DtoCloudLinkRoomResponse { Error = error };
            }

            Serilog.Log.Warning("Cloud installation link failed Status={Status} Body={Body}", response.StatusCode, SafeBody(body));
            return new DtoCloudLinkRoomResponse { Error = error };
        }

        var linked = JsonSerializer.Deserialize<LinkInstallationDto>(body, JsonOptions);
        // Checked before saving, so a reply without both ids never overwrites an existing link.
        if (linked?.Room is null || linked.Installation is null || linked.Room.Id == Guid.Empty || linked.Installation.Id == Guid.Empty)
        {
            return new DtoCloudLinkRoomResponse { Error = "INSTALLATION_LINK_RESPONSE_INVALID" };
        }

        SaveLink(new CloudRoomLink
        {
            RoomId = linked.Room.Id,
            RoomName = linked.Room.Name,
            InstallationId = linked.Installation.Id,
            LinkedAtUtc = DateTime.UtcNow
        });

        return new DtoCloudLinkRoomResponse
        {
            Success = true,
            RoomId = linked.Room.Id,
            InstallationId = linked.Installation.Id,
            HasActiveSubscription = linked.HasActiveSubscription,
            SubscriptionClaimed = linked.SubscriptionClaimed
        };
    }

    /// <summary>
    /// Creates a room by name with a user token; any failure status gives null, and a body of JSON
    /// null also gives null.
    /// </summary>
    private async Task<DtoCloudRoom?> CreateCloudRoomAsync(string accessToken, string roomName, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(_options.CloudApiBaseUrl), "rooms"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Content = JsonContent.Create(new { name = roomName });

        using var response = await SendCloudRequestAsync(request, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            Serilog.Log.Warning("Cloud room create failed Status={Status} Body={Body}", response.StatusCode, SafeBody(body));
            return null;
        }

        return JsonSerializer.Deserialize<DtoCloudRoom>(body, JsonOptions);
    }

    /// <summary>
    /// Returns the configured room name only when it is non-blank; otherwise null, and the payloads
    /// then carry null.
    /// </summary>
    private string? CurrentRoomName()
    {
        if (!string.IsNullOrWhiteSpace(_ercCoreService.ResourceConfiguration?.RoomName))
            return _ercCoreService.ResourceConfiguration.RoomName;

        return null;
    }

    /// <summary>
    /// Counts a running game whose run has failed as active too; no game info means inactive.
    /// </summary>
    private static bool IsGameActive(DtoGameInfo? gameInfo) =>
        gameInfo?.GameState is GameState.Running or GameState.RunningFailed;

    /// <summary>
    /// Clamped to 0–1, so 1.3 becomes 1 and -0.2 becomes 0; a missing factor stays null.
    /// </summary>
    private static double? CurrentGameProgress(DtoGameInfo? gameInfo) =>
        gameInfo?.CompletionFactor is { } progress ? Math.Clamp(progress, 0d, 1d) : null;

    /// <summary>
    /// Negative remaining time (overrun) is reported as 0; for example -5 s becomes 0. No game info
    /// gives null.
    /// </summary>
    private static double? CurrentGameRemainingSeconds(DtoGameInfo? gameInfo) =>
        gameInfo is null ? null : Math.Max(0d, gameInfo.RemainingTime.TotalSeconds);

    /// <summary>
    /// Claims a subscription for a room with a user token. Success only requires the body to
    /// deserialize to a non-null object; failures carry the cloud's error code or
    /// SUBSCRIPTION_CLAIM_FAILED.
    /// </summary>
    private async Task<CloudClaimResult> ClaimSubscriptionAsync(string accessToken, string activationKey, Guid roomId, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(_options.CloudApiBaseUrl), "subscriptions/claim"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Content = JsonContent.Create(new { activationKey, roomId });

        using var response = await SendCloudRequestAsync(request, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            Serilog.Log.Warning("Cloud subscription claim failed Status={Status} Body={Body}", response.StatusCode, SafeBody(body));
            return new CloudClaimResult(false, ExtractCloudError(body, "SUBSCRIPTION_CLAIM_FAILED"));
        }

        var claimed = JsonSerializer.Deserialize<ClaimSubscriptionDto>(body, JsonOptions);
        return claimed is null
            ? new CloudClaimResult(false, "SUBSCRIPTION_CLAIM_RESPONSE_INVALID")
            : new CloudClaimResult(true, "");
    }

    /// <summary>
    /// Any read, unprotect or JSON failure is logged and returns null, so a corrupt or foreign-key
    /// file acts as no session. The file itself stays on disk, which File.Exists checks elsewhere
    /// still see.
    /// </summary>
    private CloudSession? LoadSession()
    {
        try
        {
            var protectedText = CloudStateFile.ReadText(_sessionPath);
            if (protectedText is null) return null;
            var json = _protector.Unprotect(protectedText);
            return JsonSerializer.Deserialize<CloudSession>(json, JsonOptions);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Cloud session could not be read.");
            return null;
        }
    }

    /// <summary>
    /// Serialized with the shared web options, then protected, then written; LoadSession reverses
    /// these steps in the opposite order.
    /// </summary>
    private void SaveSession(CloudSession session)
    {
        var json = JsonSerializer.Serialize(session, JsonOptions);
        CloudStateFile.WriteText(_sessionPath, _protector.Protect(json));
    }

    private void ClearSession()
    {
        CloudStateFile.Delete(_sessionPath);
    }

    /// <summary>
    /// Same failure handling as LoadSession: an unreadable file gives null but stays on disk, so
    /// GetStatusAsync still picks the installation path for it.
    /// </summary>
    private CloudInstallationSession? LoadInstallationSession()
    {
        try
        {
            var protectedText = CloudStateFile.ReadText(_installationSessionPath);
            if (protectedText is null) return null;
            var json = _protector.Unprotect(protectedText);
            return JsonSerializer.Deserialize<CloudInstallationSession>(json, JsonOptions);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Cloud installation credential could not be read.");
            return null;
        }
    }

    private void SaveInstallationSession(CloudInstallationSession session)
    {
        var json = JsonSerializer.Serialize(session, JsonOptions);
        CloudStateFile.WriteText(_installationSessionPath, _protector.Protect(json));
    }

    private void ClearInstallationSession() => CloudStateFile.Delete(_installationSessionPath);

    /// <summary>
    /// A null read means no pairing in progress; unreadable content is logged and treated the same
    /// way.
    /// </summary>
    private CloudPairingSession? LoadPairing()
    {
        try
        {
            var protectedText = CloudStateFile.ReadText(_pairingPath);
            if (protectedText is null) return null;
            return JsonSerializer.Deserialize<CloudPairingSession>(_protector.Unprotect(protectedText), JsonOptions);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Cloud pairing state could not be read.");
            return null;
        }
    }

    private void SavePairing(CloudPairingSession pairing)
    {
        var json = JsonSerializer.Serialize(pairing, JsonOptions);
        CloudStateFile.WriteText(_pairingPath, _protector.Protect(json));
    }

    private void ClearPairing() => CloudStateFile.Delete(_pairingPath);

    /// <summary>
    /// Used for status and AI room fallback; an unreadable link file behaves like no link, which
    /// triggers auto-linking in legacy status.
    /// </summary>
    private CloudRoomLink? LoadLink()
    {
        try
        {
            var protectedText = CloudStateFile.ReadText(_linkPath);
            if (protectedText is null) return null;
            var json = _protector.Unprotect(protectedText);
            return JsonSerializer.Deserialize<CloudRoomLink>(json, JsonOptions);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Cloud room link could not be read.");
            return null;
        }
    }

    private void SaveLink(CloudRoomLink link)
    {
        var json = JsonSerializer.Serialize(link, JsonOptions);
        CloudStateFile.WriteText(_linkPath, _protector.Protect(json));
    }

    private static DtoCloudStatus NotConfiguredStatus() => new()
    {
        IsConfigured = false,
        Error = "CLOUD_AUTH_NOT_CONFIGURED"
    };

    /// <summary>
    /// Built only from local files, for when the cloud can't be reached. Linked requires both a
    /// link and some credential; legacy is reported only without an installation session. For
    /// example, a link plus only a legacy session gives logged in, linked and legacy; a link with
    /// no credential gives neither.
    /// </summary>
    private DtoCloudStatus CloudUnavailableStatus()
    {
        var link = LoadLink();
        var installation = LoadInstallationSession() is not null;
        var legacy = LoadSession() is not null;
        return new DtoCloudStatus
        {
            IsConfigured = true,
            IsLoggedIn = installation || legacy,
            IsLinked = link is not null && (installation || legacy),
            UsesLegacyUserSession = !installation && legacy,
            LinkedRoomId = link?.RoomId,
            LinkedInstallationId = link?.InstallationId,
            LinkedRoomName = link?.RoomName ?? "",
            Error = "CLOUD_STATUS_UNAVAILABLE"
        };
    }

    /// <summary>
    /// WebUtility.UrlEncode turns spaces into '+', so a scope "openid profile" is sent as
    /// "openid+profile". Parameter order follows the dictionary's enumeration.
    /// </summary>
    private static string BuildQuery(Dictionary<string, string> values) =>
        string.Join("&", values.Select(x => System.Net.WebUtility.UrlEncode(x.Key) + "=" + System.Net.WebUtility.UrlEncode(x.Value)));

    /// <summary>
    /// Prefixes the device API path, trimming a leading slash so it resolves relative to the base.
    /// Relative resolution replaces the base path's last segment unless the configured base ends
    /// with '/'. TryAddWithoutValidation skips the header format checks; the capability list is
    /// joined with commas.
    /// </summary>
    private HttpRequestMessage CreateDeviceApiRequest(HttpMethod method, string relativePath)
    {
        var clientRelativePath = "device-api/v1/" + relativePath.TrimStart('/');
        var request = new HttpRequestMessage(method, new Uri(new Uri(_options.CloudApiBaseUrl), clientRelativePath));
        request.Headers.TryAddWithoutValidation("Calvavio-Client-Version", ClientVersion);
        request.Headers.TryAddWithoutValidation("Calvavio-Protocol-Version", "1");
        request.Headers.TryAddWithoutValidation(
            "Calvavio-Client-Capabilities",
            string.Join(",", DeviceApiCapabilities.CurrentClientCapabilities));
        request.Headers.UserAgent.Add(new ProductInfoHeaderValue("Calvavio-Core", ClientVersion));
        return request;
    }

    /// <summary>
    /// Empty when authority or client id is missing. The return URL defaults to portal/ under the
    /// cloud base URL, and both the client id and the return URL are URL-encoded.
    /// </summary>
    private string BuildAuth0LogoutUrl()
    {
        if (string.IsNullOrWhiteSpace(_options.Authority) || string.IsNullOrWhiteSpace(_options.ClientId)) return "";
        var returnUrl = string.IsNullOrWhiteSpace(_options.LogoutReturnUrl)
            ? new Uri(new Uri(_options.CloudApiBaseUrl), "portal/").ToString()
            : _options.LogoutReturnUrl;
        return $"{_options.Authority.TrimEnd('/')}/v2/logout?client_id={System.Net.WebUtility.UrlEncode(_options.ClientId)}" +
               $"&returnTo={System.Net.WebUtility.UrlEncode(returnUrl)}";
    }

    /// <summary>
    /// Standard base64url without padding: '+' becomes '-', '/' becomes '_', and trailing '=' is
    /// removed.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Limits logged response bodies to their first 500 characters; null or whitespace logs as "".
    /// </summary>
    private static string SafeBody(string? body) =>
        string.IsNullOrWhiteSpace(body) ? "" : body[..Math.Min(body.Length, 500)];

    /// <summary>
    /// Reads a top-level string "error" property. A blank body, non-JSON text, a non-object root
    /// (TryGetProperty throws there, caught below), a non-string or blank value all give the
    /// fallback; for example {"error":"X"} gives "X" and {"error":5} the fallback.
    /// </summary>
    private static string ExtractCloudError(string? body, string fallback)
    {
        if (string.IsNullOrWhiteSpace(body)) return fallback;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var error) &&
                error.ValueKind == JsonValueKind.String &&
                !string.IsNullOrWhiteSpace(error.GetString()))
            {
                return error.GetString()!;
            }
        }
        catch
        {
        }

        return fallback;
    }

    private static void CleanupExpiredPendingLogins()
    {
        var now = DateTime.UtcNow;
        // ToList takes a snapshot of expired entries before removing them, so removal does not run
        // during the Where enumeration.
        foreach (var item in PendingLogins.Where(x => x.Value.ExpiresAtUtc < now).ToList())
            PendingLogins.TryRemove(item.Key, out _);
    }

    /// <summary>
    /// A 403 counts as not entitled only when the marker appears anywhere in the body, compared
    /// case-insensitively. A 429 passes through two known limit codes and otherwise gives
    /// AI_RATE_LIMITED; every other status, 401 included, gives AI_TOKEN_FAILED.
    /// </summary>
    private static string MapCloudTokenError(System.Net.HttpStatusCode status, string body)
    {
        if (status == System.Net.HttpStatusCode.Forbidden && body.Contains("DESIGNER_AI_NOT_ENTITLED", StringComparison.OrdinalIgnoreCase))
            return "DESIGNER_AI_NOT_ENTITLED";
        if (status == System.Net.HttpStatusCode.TooManyRequests)
        {
            var code = HttpRateLimitCooldown.ReadString(body, "error");
            if (code is "AI_MONTHLY_REQUEST_LIMIT_REACHED" or "AI_FAIR_USE_LIMIT_REACHED")
                return code;
            return "AI_RATE_LIMITED";
        }
        return "AI_TOKEN_FAILED";
    }

    private static DtoCloudAiTokenResponse CloudTokenError(HttpResponseMessage response, string body)
    {
        // For 429 the retry delay comes from the cooldown helper and the retry time is now plus
        // that delay; a 30-second delay gives a time 30 s ahead.
        var result = new DtoCloudAiTokenResponse { Error = MapCloudTokenError(response.StatusCode, body) };
        if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
        {
            result.RetryAfterSeconds = HttpRateLimitCooldown.RetryAfterSeconds(response, body);
            result.RetryAtUtc = DateTime.UtcNow.AddSeconds(result.RetryAfterSeconds.Value);
        }
        return result;
    }

    /// <summary>
    /// In-memory only; it does not survive a restart, so a login begun before a restart fails with
    /// LOGIN_STATE_EXPIRED.
    /// </summary>
    private sealed record PendingLogin(string CodeVerifier, string RedirectUri, DateTime ExpiresAtUtc);

    /// <summary>
    /// Persisted as camelCase JSON inside the protected session file. Renaming a property changes
    /// the stored format, and older files then load that field with its default.
    /// </summary>
    private sealed class CloudSession
    {
        public string AccessToken { get; set; } = "";
        public string RefreshToken { get; set; } = "";
        public DateTime ExpiresAtUtc { get; set; }
    }

    /// <summary>
    /// Persisted in the protected installation file; tokens and ids are replaced together on each
    /// refresh, so they always come from the same cloud reply.
    /// </summary>
    private sealed class CloudInstallationSession
    {
        public string AccessToken { get; set; } = "";
        public string RefreshToken { get; set; } = "";
        public DateTime AccessTokenExpiresAtUtc { get; set; }
        public DateTime RefreshTokenExpiresAtUtc { get; set; }
        public Guid InstallationId { get; set; }
        public Guid RoomId { get; set; }
        public string RoomName { get; set; } = "";
    }

    /// <summary>
    /// Holds the secret verifier next to the device code between pairing start and exchange; the
    /// user and verification values are kept for display.
    /// </summary>
    private sealed class CloudPairingSession
    {
        public string DeviceCode { get; set; } = "";
        public string Verifier { get; set; } = "";
        public string UserCode { get; set; } = "";
        public string VerificationUri { get; set; } = "";
        public string VerificationUriComplete { get; set; } = "";
        public DateTime ExpiresAtUtc { get; set; }
        public int PollIntervalSeconds { get; set; }
    }

    private sealed class InstallationPairingStartDto
    {
        public string DeviceCode { get; set; } = "";
        public string UserCode { get; set; } = "";
        public string VerificationUri { get; set; } = "";
        public string VerificationUriComplete { get; set; } = "";
        public DateTime ExpiresAtUtc { get; set; }
        public int PollIntervalSeconds { get; set; }
    }

    private sealed class PairingPendingDto
    {
        public int RetryAfterSeconds { get; set; }
    }

    private sealed class InstallationTokenDto
    {
        public string AccessToken { get; set; } = "";
        public string RefreshToken { get; set; } = "";
        public DateTime AccessTokenExpiresAtUtc { get; set; }
        public DateTime RefreshTokenExpiresAtUtc { get; set; }
        public Guid InstallationId { get; set; }
        public Guid RoomId { get; set; }
        public string RoomName { get; set; } = "";
    }

    /// <summary>
    /// OnlineLicenseCertificateAuthorized is nullable: null means the cloud did not say, and the
    /// code treats that as authorized. LicenseRevision feeds the renewal decision.
    /// </summary>
    private sealed class InstallationStatusDto
    {
        public bool IsLinked { get; set; }
        public Guid InstallationId { get; set; }
        public Guid RoomId { get; set; }
        public string RoomName { get; set; } = "";
        public string AccountEmail { get; set; } = "";
        public string AccountDisplayName { get; set; } = "";
        public IReadOnlyList<string> Entitlements { get; set; } = [];
        public bool HasActiveSubscription { get; set; }
        public bool HasDesignerAi { get; set; }
        public DateTime LastSeenAtUtc { get; set; }
        public bool? OnlineLicenseCertificateAuthorized { get; set; }
        public string? LicenseRevision { get; set; }
    }

    /// <summary>
    /// Uses the authority's snake_case field names; the attributes override the camelCase policy.
    /// </summary>
    private sealed class TokenResponse
    {
        [JsonPropertyName("access_token")]
        public string AccessToken { get; set; } = "";

        [JsonPropertyName("refresh_token")]
        public string RefreshToken { get; set; } = "";

        [JsonPropertyName("expires_in")]
        public int ExpiresIn { get; set; }
    }

    private sealed class AccountDto
    {
        public string Email { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public IReadOnlyList<string> Entitlements { get; set; } = [];
    }

    private sealed class AiTokenDto
    {
        public string AccessToken { get; set; } = "";
        public DateTime ExpiresAtUtc { get; set; }
    }

    /// <summary>
    /// RenewAfterUtc and LicenseRevision are passed to the license service together with the
    /// certificate when it is stored.
    /// </summary>
    private sealed class OnlineLicenseCertificateDto
    {
        public SignedLicenseCertificateV2? Certificate { get; set; }
        public string? CertificateKind { get; set; }
        public DateTimeOffset RenewAfterUtc { get; set; }
        public string? LicenseRevision { get; set; }
    }

    private sealed class EmergencyEligibilityDto
    {
        public Guid PhysicalDeviceId { get; set; }
        public IReadOnlyList<EmergencySubscriptionDto> Subscriptions { get; set; } = [];
    }

    private sealed class EmergencySubscriptionDto
    {
        public Guid SubscriptionId { get; set; }
        public string Status { get; set; } = "";
        public DateTime? CurrentPeriodEndsAtUtc { get; set; }
        public int Allowance { get; set; }
        public int Issued { get; set; }
        public int Remaining { get; set; }
        public bool IsBlocked { get; set; }
        public bool IsEligible { get; set; }
    }

    /// <summary>
    /// Reused is passed straight through to the result; RemainingAfterIssuance likewise.
    /// </summary>
    private sealed class EmergencyLicenseCertificateDto
    {
        public SignedLicenseCertificateV2? Certificate { get; set; }
        public DateTimeOffset NotAfterUtc { get; set; }
        public int RemainingAfterIssuance { get; set; }
        public bool Reused { get; set; }
    }

    private sealed class ClaimSubscriptionDto
    {
        public Guid SubscriptionId { get; set; }
        public bool IsActive { get; set; }
    }

    /// <summary>
    /// Linking counts only when both Room and Installation are present with non-empty ids.
    /// </summary>
    private sealed class LinkInstallationDto
    {
        public DtoCloudRoom? Room { get; set; }
        public DtoCloudInstallation? Installation { get; set; }
        public bool SubscriptionClaimed { get; set; }
        public bool HasActiveSubscription { get; set; }
    }

    private sealed record CloudClaimResult(bool Success, string Error);

    /// <summary>
    /// Written after pairing, linking and each installation status read; LinkedAtUtc records the
    /// time of the last write, not the first link.
    /// </summary>
    private sealed class CloudRoomLink
    {
        public Guid RoomId { get; set; }
        public string RoomName { get; set; } = "";
        public Guid InstallationId { get; set; }
        public DateTime LinkedAtUtc { get; set; }
    }
}
