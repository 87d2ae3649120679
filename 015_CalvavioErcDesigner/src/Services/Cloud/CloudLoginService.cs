/*
 * The Designer's side of Calvavio Cloud linking. Every call goes to the connected Core's CloudAuth
 * routes (api/CloudAuth/...); Core talks to the Cloud. Linking is a device-code pairing: Core
 * starts it, the user confirms the code in the Cloud (browser or QR code in CloudPairingDialog),
 * and the dialog polls Core until the pairing completes, fails or expires.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using Calvavio.ErcDesigner.CoreConnection;
using Calvavio.ErcDesigner.EditorDialogs;
using Serilog;

namespace Calvavio.ErcDesigner.Services.Cloud;

/// <summary>
/// Has no fields: each call resolves the connected Core's base URL anew and uses a short-lived
/// HttpClient that is disposed afterwards, so a change of Core takes effect on the next call.
/// </summary>
public sealed class CloudLoginService
{
    /// <summary>
    /// Core's BeginPairing answer, read with System.Net.Http.Json's web defaults (camelCase,
    /// case-insensitive). LoginAsync passes it to the dialog, and the dialog hands it back to
    /// PollPairingAsync.
    /// </summary>
    public sealed class CloudPairingStart
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
        public string? UserCode { get; set; }
        public string? VerificationUri { get; set; }
        /// <summary>
        /// LoginAsync requires this value; a successful answer without it still counts as a failed
        /// start.
        /// </summary>
        public string? VerificationUriComplete { get; set; }
        public DateTime ExpiresAtUtc { get; set; }
        /// <summary>
        /// Also used as the retry delay when a poll cannot reach Core.
        /// </summary>
        public int PollIntervalSeconds { get; set; }
    }

    /// <summary>
    /// PollPairingAsync builds two shapes itself: Error only, or IsPending with RetryAfterSeconds
    /// after a transport failure. Any other answer is Core's own body.
    /// </summary>
    public sealed class CloudPairingComplete
    {
        public bool Success { get; set; }
        public bool IsPending { get; set; }
        public int RetryAfterSeconds { get; set; }
        public string? Error { get; set; }
        public CloudStatus? Status { get; set; }
    }

    /// <summary>
    /// Unlike the other calls, failures are not caught here. GetFromJsonAsync throws
    /// HttpRequestException on a non-success status, and a JSON null body yields null.
    /// </summary>
    public async Task<CloudStatus?> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        if (!TryGetCoreUrl(out var baseUrl))
            return new CloudStatus { Error = "CORE_NOT_CONNECTED" };
        using HttpClient http = CreateClient(baseUrl);
        return await http.GetFromJsonAsync<CloudStatus>("api/CloudAuth/GetStatus", cancellationToken);
    }

    /// <summary>
    /// Starts a pairing on Core and shows the pairing dialog until it ends. With openBrowser the
    /// verification page is also opened in the default browser.
    /// </summary>
    public async Task<CloudLoginResult> LoginAsync(bool openBrowser, CancellationToken cancellationToken)
    {
        if (!TryGetCoreUrl(out var baseUrl))
            return CloudLoginResult.Fail("CORE_NOT_CONNECTED");
        CloudPairingStart? start;
        try
        {
            using HttpClient http = CreateClient(baseUrl);
            // Sends a POST with no body.
            using var response = await http.PostAsync("api/CloudAuth/BeginPairing", null, cancellationToken);
            if (!response.IsSuccessStatusCode)
                return CloudLoginResult.Fail("CORE_CONNECTION_FAILED");
            start = await response.Content.ReadFromJsonAsync<CloudPairingStart>(cancellationToken);
        }
        catch (HttpRequestException ex)
        {
            Log.Warning(ex, "Cloud pairing could not be started on Core.");
            return CloudLoginResult.Fail("CORE_CONNECTION_FAILED");
        }
        // Core's Error is used when present; otherwise a null answer, a false Success or a missing
        // complete URI is reported as PAIRING_START_FAILED.
        if (start is null || !start.Success || string.IsNullOrWhiteSpace(start.VerificationUriComplete))
            return CloudLoginResult.Fail(start?.Error ?? "PAIRING_START_FAILED");

        // OpenInBrowser runs only when openBrowser is true; browserOpened tells the dialog whether
        // a browser actually started.
        bool browserOpened = openBrowser && OpenInBrowser(start.VerificationUriComplete);
        // The dialog receives this service so that it can call PollPairingAsync, and it receives
        // the caller's token. Giving it the main window as owner keeps it in front of that window,
        // and a null Application.Current leaves it without an owner.
        var dialog = new CloudPairingDialog(this, start, browserOpened, cancellationToken) { Owner = Application.Current?.MainWindow };
        // ShowDialog runs a nested message loop until the dialog closes, so the dialog's polling
        // runs meanwhile and LoginAsync does not return before the dialog ends.
        dialog.ShowDialog();
        // A dialog closed without setting Result counts as PAIRING_CANCELLED.
        return dialog.Result ?? CloudLoginResult.Fail("PAIRING_CANCELLED");
    }

    /// <summary>
    /// The request carries no body and no pairing data; start is used only for its
    /// PollIntervalSeconds.
    /// </summary>
    public async Task<CloudPairingComplete?> PollPairingAsync(CloudPairingStart start, CancellationToken cancellationToken)
    {
        if (!TryGetCoreUrl(out var baseUrl))
            return new CloudPairingComplete { Error = "CORE_NOT_CONNECTED" };
        try
        {
            using HttpClient http = CreateClient(baseUrl);
            using var response = await http.PostAsync("api/CloudAuth/CompletePairing", null, cancellationToken);
            // A non-success status is returned as an error, whereas a transport failure below is
            // reported as pending so that the dialog keeps polling.
            if (!response.IsSuccessStatusCode)
                return new CloudPairingComplete { Error = "CORE_CONNECTION_FAILED" };
            return await response.Content.ReadFromJsonAsync<CloudPairingComplete>(cancellationToken);
        }
        catch (HttpRequestException ex)
        {
            // Core may be busy for a moment; the dialog polls again after the usual interval.
            Log.Warning(ex, "Cloud pairing poll failed.");
            // The retry delay is taken from the pairing start; for example, with
            // PollIntervalSeconds 5 the dialog is told to ask again after 5 seconds.
            return new CloudPairingComplete { IsPending = true, RetryAfterSeconds = start.PollIntervalSeconds };
        }
    }

    /// <summary>
    /// Takes no cancellation token. A JSON null body is also reported as CORE_CONNECTION_FAILED.
    /// </summary>
    public async Task<CloudLogoutResult> LogoutAsync()
    {
        if (!TryGetCoreUrl(out var baseUrl))
            return new CloudLogoutResult { Error = "CORE_NOT_CONNECTED" };
        try
        {
            using HttpClient http = CreateClient(baseUrl);
            using var response = await http.PostAsync("api/CloudAuth/Logout", null);
            if (!response.IsSuccessStatusCode)
                return new CloudLogoutResult { Error = "CORE_CONNECTION_FAILED" };
            return await response.Content.ReadFromJsonAsync<CloudLogoutResult>() ?? new CloudLogoutResult { Error = "CORE_CONNECTION_FAILED" };
        }
        catch (HttpRequestException ex)
        {
            Log.Warning(ex, "Cloud unlink failed.");
            return new CloudLogoutResult { Error = "CORE_CONNECTION_FAILED" };
        }
    }

    /// <summary>
    /// A reachable Core that returns a null body is reported as CLOUD_STATUS_INVALID, unlike a
    /// transport or status failure.
    /// </summary>
    public async Task<CloudStatus> RefreshOnlineLicenseAsync(CancellationToken cancellationToken = default)
    {
        if (!TryGetCoreUrl(out var baseUrl))
            return new CloudStatus { Error = "CORE_NOT_CONNECTED" };
        try
        {
            using HttpClient http = CreateClient(baseUrl);
            using var response = await http.PostAsync("api/CloudAuth/RefreshOnlineLicense", null, cancellationToken);
            if (!response.IsSuccessStatusCode)
                return new CloudStatus { Error = "CORE_CONNECTION_FAILED" };
            return await response.Content.ReadFromJsonAsync<CloudStatus>(cancellationToken) ?? new CloudStatus { Error = "CLOUD_STATUS_INVALID" };
        }
        catch (HttpRequestException ex)
        {
            Log.Warning(ex, "Cloud license refresh failed.");
            return new CloudStatus { Error = "CORE_CONNECTION_FAILED" };
        }
    }

    /// <summary>
    /// Throws instead of returning false, because OpenInBrowser rejects empty or non-http(s) URLs
    /// and turns start failures into false.
    /// </summary>
    public static void OpenCloudPortal()
    {
        string url = LicenseClientContext.Instance.CloudPortalUrl;
        if (!OpenInBrowser(url))
            throw new InvalidOperationException("The Calvavio Cloud portal could not be opened.");
    }

    /// <summary>
    /// Maps error codes to user text. Null and "" get the generic message, and an unknown code is
    /// appended, so "XYZ" gives "Linking with Calvavio Cloud failed (XYZ)."
    /// </summary>
    public static string LinkErrorText(string? error) => error switch
    {
        null or "" => "Linking with Calvavio Cloud failed.",
        "CORE_NOT_CONNECTED" => "Connect to a Calvavio Server first.",
        "CORE_CONNECTION_FAILED" => "Designer could not reach the Calvavio Server. Check the connection and try again.",
        "CLOUD_AUTH_NOT_CONFIGURED" => "This Calvavio Server is not set up for Calvavio Cloud.",
        "CLOUD_UNAVAILABLE" => "Calvavio Cloud could not be reached. Check the server's internet connection and try again.",
        "PAIRING_EXPIRED" => "The pairing code has expired. Start linking again.",
        "PAIRING_CANCELLED" => "Linking was cancelled.",
        "ACTIVATION_KEY_REQUIRED" => "This Calvavio Server does not have an active license to link.",
        _ => "Linking with Calvavio Cloud failed (" + error + ")."
    };

    /// <summary>
    /// A Core that is reported as connected but gives an empty URL is treated as not connected.
    /// </summary>
    private static bool TryGetCoreUrl(out string baseUrl) =>
        LicenseClientContext.Instance.TryGetConnectedCoreBaseUrl(out baseUrl) && !string.IsNullOrWhiteSpace(baseUrl);

    private static HttpClient CreateClient(string baseUrl) =>
        new() { BaseAddress = new Uri(baseUrl, UriKind.Absolute) };

    /// <summary>
    /// Only absolute http or https URLs reach shell execution, so no file or other scheme handler
    /// is launched. Start failures are logged and returned as false.
    /// </summary>
    private static bool OpenInBrowser(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            return false;
        try
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Browser could not be opened for {Url}", uri.AbsoluteUri);
            return false;
        }
    }
}

/// <summary>Core's view of its Calvavio Cloud link (api/CloudAuth/GetStatus).</summary>
public sealed class CloudStatus
{
    public bool IsConfigured { get; set; }
    public bool IsLoggedIn { get; set; }
    public bool IsLinked { get; set; }
    public bool HasDesignerAi { get; set; }
    public string? Error { get; set; }
    public string? Email { get; set; }
    public string? DisplayName { get; set; }
    public string? LicenseLinkError { get; set; }
    public Guid? LinkedRoomId { get; set; }
    public string? LinkedRoomName { get; set; }
    public Guid? LinkedInstallationId { get; set; }
}

/// <summary>
/// The private init setters mean results come only from Ok and Fail; Fail leaves Success false.
/// </summary>
public sealed class CloudLoginResult
{
    public bool Success { get; private init; }
    public string? Error { get; private init; }
    public string? Email { get; private init; }
    public bool HasDesignerAi { get; private init; }

    public static CloudLoginResult Ok(string? email, bool hasDesignerAi) => new() { Success = true, Email = email, HasDesignerAi = hasDesignerAi };

    public static CloudLoginResult Fail(string? error) => new() { Error = error };
}

/// <summary>
/// The setters are public because LogoutAsync both fills this from Core's JSON and builds it
/// directly.
/// </summary>
public sealed class CloudLogoutResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
}
