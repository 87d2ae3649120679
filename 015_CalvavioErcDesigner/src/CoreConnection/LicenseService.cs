/*
 * Keeps one shared license model for the designer and refreshes it through the server API and hub
 * connector held by LicenseClientContext. A refresh runs under a one-slot semaphore with an
 * eight-second timeout. It applies the result on the UI dispatcher only if the same API and
 * connector are still current, and marks the model unavailable when the call fails. Activation and
 * certificate renewal share one flow: get a QR request, try online signature verification, then
 * fall back to a dialog where the user enters a serial. The emergency request uses plain HTTP
 * endpoints and the offline v2 request uses the API; both update the model afterwards.
 */
using Calvavio.ErcBasicsUi.Helpers;
using Calvavio.ErcBasicsUi.Models;
using Calvavio.ErcCoreWebClient;
using Calvavio.ErcDesigner.EditorDialogs;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcDesigner.Services.Cloud;
using Calvavio.ErcDesigner.ViewModels;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Calvavio.ErcDesigner.CoreConnection;

/// <summary>
/// Holds cached license information on the designer client and synchronizes it with the ERC Core server.
/// </summary>
/// <remarks>This class is implemented as a singleton and provides centralized access to the license status
/// for the designer application. License information is cached locally to reduce reliance on server connectivity.
/// The singleton instance is accessed via the static Instance property, and the cached data can be refreshed
/// using the UpdateLicenseInfoAsync method.</remarks>
class LicenseService
{
    private static LicenseService? _instance;
    /// <summary>
    /// Creates the instance on first access when none exists yet.
    /// </summary>
    public static LicenseService Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = new LicenseService();
            }
            return _instance;
        }
    }

    //this is a local variable design client
    //all other modules can look up data here without talking to the server all the time
    private readonly LicenseModel _model = new LicenseModel();
    /// <summary>
    /// Hands out the same model object that the refresh and activation methods update, so every
    /// holder sees later changes.
    /// </summary>
    public LicenseModel LicenseModel => _model;
    /// <summary>
    /// One slot, so only one UpdateLicenseInfoAsync runs at a time; a second caller waits for the
    /// first to finish instead of skipping.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    public LicenseService()
    {

    }




    /// <summary>
    /// Retrieves the latest license information from the server.
    /// </summary>
    public async Task UpdateLicenseInfoAsync()
    {
        // Acquired before reading the context; the finally block releases it even on the early
        // return below.
        await _refreshLock.WaitAsync();
        try
        {
            // API and connector are captured once, so that after the awaits they can be compared
            // with whatever the context holds then.
            var connection = LicenseClientContext.Instance;
            var api = connection.ErcCoreApi;
            var connector = connection.HubConnector;

            try
            {
                // Without a connected hub and an API, the method returns and leaves the model as
                // it was, not marked unavailable.
                if (connector is null || connector.ConnectionState != HubConnectionState.Connected || api is null) return;

                // If the API call honors the token, a request still running after eight seconds
                // throws, and the catch below marks the model unavailable.
                using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                var info = await api.GetLicenseInfoAsync(timeoutCts.Token);

                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // If the connection was replaced or dropped while the request was running, the
                    // result is discarded so it cannot overwrite state that belongs to the newer
                    // connection.
                    if (ReferenceEquals(api, connection.ErcCoreApi) &&
                        ReferenceEquals(connector, connection.HubConnector) &&
                        connector.ConnectionState == HubConnectionState.Connected)
                    {
                        _model.UpdateFromDto(info);
                    }
                });
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Could not refresh server license status.");
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Unlike the success path, this check does not require Connected, so a failure
                    // after a disconnect still marks the model unavailable as long as the
                    // connection objects were not swapped.
                    if (ReferenceEquals(api, connection.ErcCoreApi) &&
                        ReferenceEquals(connector, connection.HubConnector))
                    {
                        _model.MarkUnavailable();
                    }
                });
            }
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    /// <summary>
    /// A non-null key activates with that key, and null renews the certificate. The result is true
    /// only after a verification succeeded and the model was reloaded; exceptions are logged,
    /// trigger a refresh and give false.
    /// </summary>
    public async Task<bool> ActivateLicenseAsync(string? key)
    {
        // Only whether a key exists is logged, never its value.
        Log.Information("ActivateLicenseAsync started. Key present: {HasKey}", key != null);

        try
        {
            var connector = LicenseClientContext.Instance.HubConnector;
            var api = LicenseClientContext.Instance.ErcCoreApi;

            Log.Information(
                "Hub connection state: {State}",
                connector?.ConnectionState);

            if (connector == null || connector.ConnectionState != HubConnectionState.Connected)
            {
                Log.Warning("Hub not connected — activation aborted");
                return false;
            }

            DtoQRRequest qrRequest;

            if (key != null)
            {
                Log.Information("Trying license activation");
                qrRequest = await api.TryActivateAsync(key);
            }
            else
            {
                Log.Information("Trying certificate renewal");
                qrRequest = await api.TryRenewCertificateAsync();
            }

            Log.Information(
                "QR request received. HasQRCode: {HasQr}",
                qrRequest?.PngQRCode != null);

            // No QR code means the server produced no signing request, so the attempt ends as
            // failed.
            if (qrRequest?.PngQRCode == null)
                return false;
            
            Log.Information("Trying online signature verification");
            // First tries verification without user input, using the nonce from the QR request.
            SignatureIssue onlineSignResult = await api.TryVerifySignatureAndStoreOnlineAsync(qrRequest.CertificateNonce);

            Log.Information(
                "Online signature result: {Result}",
                onlineSignResult);

            if (onlineSignResult == SignatureIssue.None)
            {
                Log.Information("Online signing successful — loading license info");

                var info = await api.GetLicenseInfoAsync();
                _model.UpdateFromDto(info);

                Log.Information("License model updated successfully");
                return true;
            }

            Log.Warning(
                "Online signing failed: {Reason}. Requesting QR confirmation.",
                onlineSignResult);

            // Asks for a fresh QR request before showing the dialog, so the code, nonce and URL
            // shown, and the nonce verified later, come from this second request.
            if (key != null)
            {
                qrRequest = await api.TryActivateAsync(key);
            }
            else
            {
                qrRequest = await api.TryRenewCertificateAsync();
            }

            // The name of the online failure reason becomes the message text of the dialog.
            var dlg = new RequestSignatureViewModel(
                qrRequest.PngQRCode,
                qrRequest.CertificateNonce,
                onlineSignResult.GetEnumName(),
                qrRequest.DirectUrl);

            var dialog = new RequestSignatureDialog(dlg);
            dialog.Owner = System.Windows.Application.Current.MainWindow;

            Log.Information("Showing RequestSignatureDialog");

            // ShowDialog blocks until the dialog closes and returns a nullable bool; anything but
            // true, such as cancel or closing the window, ends with false.
            var dialogResult = dialog.ShowDialog();

            Log.Information(
                "RequestSignatureDialog result: {Result}",
                dialogResult);

            if (dialogResult != true)
                return false;

            Log.Information(
                "User entered serial for nonce {Nonce}",
                dlg.CertificateNonce);

            // Checks the serial the user typed against the nonce of the second request.
            var result = await api.TryVerifySignatureAndStoreAsync(
                qrRequest.CertificateNonce,
                dlg.Serial);

            Log.Information(
                "Final signature verification result: {Result}",
                result);

            if (result != SignatureIssue.None)
            {
                RadMessageBox.Show(result.GetEnumName());
                return false;
            }

            var updatedInfo = await api.GetLicenseInfoAsync();
            _model.UpdateFromDto(updatedInfo);

            Log.Information("License activation fully completed");
            return true;
        }
        catch (Exception ex)
        {
            // After logging, a refresh runs so the model reflects the server state after a partial
            // failure.
            Log.Error(ApiExceptionHelper.EnrichPossibleApiException(ex),
                "Exception inside ActivateLicenseAsync");
            await UpdateLicenseInfoAsync();
            return false;
        }
    }

    public async Task<bool> RenewLicenseAsync()
    {
        // Renewal is the activation flow without a key.
        return await ActivateLicenseAsync(null);
    }

    public async Task<bool> RequestEmergencyLicenseAsync()
    {
        // Public entry point: uses the context's base URL and the default dialog, message box and
        // refresh.
        return await RequestEmergencyLicenseAsync(
            LicenseClientContext.Instance.BaseUrl,
            null,
            null,
            null);
    }

    /// <summary>
    /// Null callbacks are replaced by the defaults below, so callers can run this flow with their
    /// own confirmation, message and refresh instead of WPF dialogs.
    /// </summary>
    internal async Task<bool> RequestEmergencyLicenseAsync(
        string? baseUrl,
        Func<Task<bool>>? confirm = null,
        Action<string>? showMessage = null,
        Func<Task>? refreshLicense = null)
    {
        showMessage ??= static message => RadMessageBox.Show(message);
        refreshLicense ??= UpdateLicenseInfoAsync;
        confirm ??= static () =>
        {
            var dialog = new EmergencyLicenseDialog
            {
                Owner = System.Windows.Application.Current.MainWindow
            };
            return dialog.ConfirmAsync();
        };

        try
        {
            // An empty or whitespace base URL means the designer has no server address yet.
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                showMessage("Connect to the Calvavio Server first.");
                return false;
            }

            using var http = new HttpClient
            {
                BaseAddress = new Uri(baseUrl),
                Timeout = TimeSpan.FromSeconds(20)
            };

            using var eligibilityResponse = await http.GetAsync("api/License/GetEmergencyLicenseEligibility");
            // The body is read before the status is checked, so the server's error code can be
            // shown for non-success replies too. A body that is not JSON throws and ends in the
            // catch.
            var eligibility = await eligibilityResponse.Content.ReadFromJsonAsync<EmergencyEligibility>(new JsonSerializerOptions(JsonSerializerDefaults.Web));
            if (!eligibilityResponse.IsSuccessStatusCode || eligibility?.Success != true)
            {
                showMessage(EmergencyLicenseFeedback.ForError(eligibility?.Error));
                return false;
            }

            // Only the first eligible subscription in the server's order is used.
            var eligible = eligibility.Subscriptions.FirstOrDefault(x => x.IsEligible);
            if (eligible is null)
            {
                showMessage(EmergencyLicenseFeedback.ForError("EMERGENCY_NOT_ELIGIBLE"));
                return false;
            }

            // If the user declines, the method returns false without any message.
            if (!await confirm())
                return false;

            using var response = await http.PostAsJsonAsync(
                "api/License/RequestEmergencyLicense",
                new { subscriptionId = eligible.SubscriptionId });
            var result = await response.Content.ReadFromJsonAsync<EmergencyResult>(new JsonSerializerOptions(JsonSerializerDefaults.Web));

            if (!response.IsSuccessStatusCode || result?.Success != true)
            {
                showMessage(EmergencyLicenseFeedback.ForError(result?.Error));
                return false;
            }

            // Refreshes before the message, so the model already shows the emergency certificate
            // when the user reads the confirmation.
            await refreshLicense();
            showMessage($"Emergency certificate activated. Valid until {FormatDate(result.NotAfterUtc)}. Restore a regular license in Calvavio Cloud before it expires.");
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ApiExceptionHelper.EnrichPossibleApiException(ex), "Emergency license request failed.");
            // Any exception, whether network error, timeout or unreadable JSON, is shown as
            // CLOUD_UNAVAILABLE.
            showMessage(EmergencyLicenseFeedback.ForError("CLOUD_UNAVAILABLE"));
            return false;
        }
    }

    private sealed class EmergencyEligibility
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
        /// <summary>
        /// Defaults to an empty array, so FirstOrDefault above finds nothing rather than failing
        /// when the JSON omits the list.
        /// </summary>
        public IReadOnlyList<EmergencySubscription> Subscriptions { get; set; } = Array.Empty<EmergencySubscription>();
    }

    private sealed class EmergencySubscription
    {
        public Guid SubscriptionId { get; set; }
        public string? Status { get; set; }
        public DateTime? CurrentPeriodEndsAtUtc { get; set; }
        public int Remaining { get; set; }
        public bool IsEligible { get; set; }
    }

    private sealed class EmergencyResult
    {
        public bool Success { get; set; }
        public DateTime? NotAfterUtc { get; set; }
        public string? Error { get; set; }
    }

    /// <summary>
    /// Null becomes "unknown"; otherwise local time in the current culture's short date and time
    /// pattern ("g"). ToLocalTime treats a value of unspecified kind as UTC.
    /// </summary>
    private static string FormatDate(DateTime? value)
    {
        if (!value.HasValue)
            return "unknown";

        return value.Value.ToLocalTime().ToString("g");
    }

    /// <summary>
    /// Builds an offline request, shows it as a QR dialog, and submits the code the user enters. It
    /// returns whether the reloaded license is active, so a code that is accepted can still give
    /// false.
    /// </summary>
    public async Task<bool> RequestOfflineLicenseV2Async()
    {
        try
        {
            var connector = LicenseClientContext.Instance.HubConnector;
            var api = LicenseClientContext.Instance.ErcCoreApi;

            if (connector is null || connector.ConnectionState != HubConnectionState.Connected || api is null)
                return false;

            var request = await api.CreateOfflineLicenseV2RequestAsync();
            // Rejects without a message any request with no QR image, a blank nonce, a protocol
            // other than 2, or a code length other than 25 or 30 symbols.
            if (request?.PngQRCode == null ||
                string.IsNullOrWhiteSpace(request.RequestNonce) ||
                request.ProtocolVersion != 2 ||
                (request.CodeSymbolCount != 25 && request.CodeSymbolCount != 30))
                return false;

            // The code length comes from the request, and digitsOnly is false, so non-digit
            // symbols can be entered.
            var viewModel = new RequestSignatureViewModel(
                request.PngQRCode,
                request.RequestNonce,
                "Use a cloud account with an active license. Enter the activation code shown by Cloud.",
                request.DirectUrl,
                request.CodeSymbolCount,
                digitsOnly: false);

            var dialog = new RequestSignatureDialog(viewModel) { Owner = System.Windows.Application.Current.MainWindow };
            if (dialog.ShowDialog() != true)
                return false;

            var result = await api.ApplyOfflineLicenseV2CodeAsync(new DtoApplyOfflineLicenseV2Code
            {
                RequestNonce = request.RequestNonce,
                Code = viewModel.Serial
            });

            // None means the code was accepted; any other value is shown by its enum name.
            if (result != OfflineManualLicenseV2Issue.None)
            {
                RadMessageBox.Show($@"The offline certificate was not accepted: {result}");
                return false;
            }

            var info = await api.GetLicenseInfoAsync();
            _model.UpdateFromDto(info);
            return info.LicenseActive;
        }
        catch (Exception ex)
        {
            Log.Error(ApiExceptionHelper.EnrichPossibleApiException(ex), "Exception inside RequestOfflineLicenseV2Async");
            await UpdateLicenseInfoAsync();
            return false;
        }
    }

}
