/*
 * Keeps one shared LicenseModel in step with the server's license state and runs the user-facing
 * flows that change it: activation or certificate renewal, emergency certificates and offline
 * activation codes. Each flow reads the current API client and hub connector from
 * LicenseClientContext.Instance, talks to the server and, on success, reloads license info into
 * the model. When the activation or offline flow throws, it falls back to UpdateLicenseInfoAsync,
 * which marks the model unavailable if that refresh also fails. The manual steps show modal WPF
 * dialogs, so these flows must run on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Calvavio.ErcBasicsUi.Helpers;
using Calvavio.ErcBasicsUi.Models;
using Calvavio.ErcCoreWebClient;
using Calvavio.ErcDesigner.EditorDialogs;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcDesigner.Services.Cloud;
using Calvavio.ErcDesigner.ViewModels;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace Calvavio.ErcDesigner.CoreConnection;

internal class LicenseService
{
    /// <summary>
    /// Body of the eligibility response, read with web JSON defaults (camelCase, case-insensitive);
    /// Subscriptions starts empty so a body without that field gives no eligible subscription.
    /// </summary>
    private sealed class EmergencyEligibility
    {
        public bool Success { get; set; }
        public string Error { get; set; }
        public IReadOnlyList<EmergencySubscription> Subscriptions { get; set; } = Array.Empty<EmergencySubscription>();
    }

    private sealed class EmergencySubscription
    {
        public Guid SubscriptionId { get; set; }
        public string Status { get; set; }
        public DateTime? CurrentPeriodEndsAtUtc { get; set; }
        public int Remaining { get; set; }
        public bool IsEligible { get; set; }
    }

    private sealed class EmergencyResult
    {
        public bool Success { get; set; }
        public DateTime? NotAfterUtc { get; set; }
        public string Error { get; set; }
    }

    private static LicenseService _instance;

    /// <summary>
    /// Creates the single instance on first access and returns the same one afterwards.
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


    private readonly LicenseModel _model = new();
    public LicenseModel LicenseModel => _model;
    /// <summary>
    /// Only UpdateLicenseInfoAsync takes this lock, so overlapping refreshes run one after another.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    public async Task UpdateLicenseInfoAsync()
    {
        await _refreshLock.WaitAsync();
        try
        {
            var connection = LicenseClientContext.Instance;
            var api = connection.ErcCoreApi;
            var connector = connection.HubConnector;
            try
            {
                // When the hub is not connected the refresh leaves the model as it is.
                if (connector?.ConnectionState != HubConnectionState.Connected || api == null)
                {
                    return;
                }

                // The request is capped at 8 seconds; a timeout throws and ends up in the catch
                // below, which marks the model unavailable.
                using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                var info = await api.GetLicenseInfoAsync(cancellation.Token);
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // The connection may have been replaced during the await, so the result is
                    // applied only if the same API client and connector are still current and
                    // connected; a late reply cannot overwrite state for a newer connection.
                    if (api == connection.ErcCoreApi
                        && connector == connection.HubConnector
                        && connector.ConnectionState == HubConnectionState.Connected)
                    {
                        _model.UpdateFromDto(info);
                    }
                });
            }
            catch (Exception e)
            {
                Serilog.Log.Debug(e, "Could not refresh server license status.");
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // A failure is recorded only for the connection that was queried.
                    if (api == connection.ErcCoreApi && connector == connection.HubConnector)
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
    /// A non-null key asks for activation, a null key for certificate renewal. Returns true only
    /// after a signature was verified, online or by a serial the user enters, and license info was
    /// reloaded.
    /// </summary>
    public async Task<bool> ActivateLicenseAsync(string key)
    {
        Serilog.Log.Information("ActivateLicenseAsync started. Key present: {HasKey}", key != null);

        try
        {
            var connectionContext = LicenseClientContext.Instance;
            var connector = connectionContext.HubConnector;
            var api = connectionContext.ErcCoreApi;

            Serilog.Log.Information("Hub connection state: {State}", connector?.ConnectionState);
            if (connector == null || connector.ConnectionState != HubConnectionState.Connected)
            {
                Serilog.Log.Warning("Hub not connected — activation aborted");
                return false;
            }

            // 1. first time generating or getting the license/certificate
            DtoQRRequest request;
            if (key != null)
            {
                Serilog.Log.Information("Trying license activation");
                request = await api.TryActivateAsync(key);
            }
            else
            {
                Serilog.Log.Information("Trying certificate renewal");
                request = await api.TryRenewCertificateAsync();
            }

            Serilog.Log.Information("QR request received. HasQRCode: {HasQr}", request?.PngQRCode != null);

            // No QR code from the server ends the flow before any verification or dialog.
            if (request?.PngQRCode == null)
            {
                return false;
            }

            // 2. now trying first automatic verification
            Serilog.Log.Information("Trying online signature verification");
            var onlineSignResult = await api.TryVerifySignatureAndStoreOnlineAsync(request.CertificateNonce);
            Serilog.Log.Information("Online signature result: {Result}", onlineSignResult);

            if (onlineSignResult == SignatureIssue.None)
            {
                Serilog.Log.Information("Online signing successful — loading license info");
                var info = await api.GetLicenseInfoAsync();
                _model.UpdateFromDto(info);
                Serilog.Log.Information("License model updated successfully");
                return true;
            }

            // 3. failed, now asking the user for the serial to get a manual licensing
            Serilog.Log.Warning("Online signing failed: {Reason}. Requesting QR confirmation.", onlineSignResult);

            // generate a new QR in case the old one expired due to timeout
            if (key != null)
            {
                // The branch repeats step 1, so the nonce shown in the dialog and verified below
                // belongs to this new request.
                request = await api.TryActivateAsync(key);
            }
            else
            {
                request = await api.TryRenewCertificateAsync();
            }

            // The name of the online failure is passed as the dialog's message text.
            var qrData = new RequestSignatureViewModel(request.PngQRCode, request.CertificateNonce, onlineSignResult.GetEnumName(), request.DirectUrl, 8, true);
            var dialog = new RequestSignatureDialog(qrData);
            dialog.Owner = System.Windows.Application.Current.MainWindow;

            Serilog.Log.Information("Showing RequestSignatureDialog");
            bool? result = dialog.ShowDialog();
            Serilog.Log.Information("RequestSignatureDialog result: {Result}", result);

            // A closed or cancelled dialog (false or null) aborts without a message.
            if (result != true)
            {
                return false;
            }

            Serilog.Log.Information("User entered serial for nonce {Nonce}", qrData.CertificateNonce);
            // Pairs the nonce of the second request with the serial the dialog wrote back into
            // qrData.
            var verifyResult = await api.TryVerifySignatureAndStoreAsync(request.CertificateNonce, qrData.Serial);
            Serilog.Log.Information("Final signature verification result: {Result}", verifyResult);

            if (verifyResult != SignatureIssue.None)
            {
                RadMessageBox.Show(verifyResult.GetEnumName(), System.Windows.MessageBoxButton.OK);
                return false;
            }

            // Final success
            var updatedInfo = await api.GetLicenseInfoAsync();
            _model.UpdateFromDto(updatedInfo);

            Serilog.Log.Information("License activation fully completed");
            return true;
        }
        catch (Exception e)
        {
            // Any exception, including one from the dialog, returns false after a refresh of the
            // model.
            Serilog.Log.Error(e.EnrichPossibleApiException(), "Exception inside ActivateLicenseAsync");
            await UpdateLicenseInfoAsync();
            return false;
        }
    }

    /// <summary>
    /// Renewal is the activation flow with no key.
    /// </summary>
    public async Task<bool> RenewLicenseAsync()
    {
        return await ActivateLicenseAsync(null);
    }

    /// <summary>
    /// Uses the connected base URL and the default dialog, message box and refresh.
    /// </summary>
    public async Task<bool> RequestEmergencyLicenseAsync()
    {
        return await RequestEmergencyLicenseAsync(
            LicenseClientContext.Instance.BaseUrl,
            null,
            null,
            null);
    }

    /// <summary>
    /// Steps run in order: eligibility GET, pick a subscription, ask the user, POST the request,
    /// refresh the license, report. Each failure shows a message, except a declined confirmation,
    /// which returns false silently. The optional delegates replace the dialogs and the refresh.
    /// </summary>
    internal async Task<bool> RequestEmergencyLicenseAsync(
        string baseUrl,
        Func<Task<bool>> confirm = null,
        Action<string> showMessage = null,
        Func<Task> refreshLicense = null)
    {
        showMessage ??= message => RadMessageBox.Show(message, MessageBoxButton.OK);
        refreshLicense ??= UpdateLicenseInfoAsync;
        confirm ??= () =>
        {
            var dialog = new EmergencyLicenseDialog { Owner = System.Windows.Application.Current.MainWindow };
            return dialog.ConfirmAsync();
        };
        try
        {
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                showMessage("Connect to the Calvavio Server first.");
                return false;
            }

            // Relative request paths resolve against BaseAddress under standard URI rules, so a
            // final base path segment without a trailing slash is replaced, not extended.
            using var http = new HttpClient
            {
                BaseAddress = new Uri(baseUrl),
                Timeout = TimeSpan.FromSeconds(20)
            };

            using var eligibilityResponse = await http.GetAsync("api/License/GetEmergencyLicenseEligibility");
            // The body is read before the status is checked, so an error reply that carries a JSON
            // Error still gives a specific message; a body that is not JSON throws and is reported
            // as CLOUD_UNAVAILABLE.
            var eligibility = await eligibilityResponse.Content.ReadFromJsonAsync<EmergencyEligibility>(new JsonSerializerOptions(JsonSerializerDefaults.Web));
            if (!eligibilityResponse.IsSuccessStatusCode || eligibility?.Success != true)
            {
                showMessage(EmergencyLicenseFeedback.ForError(eligibility?.Error));
                return false;
            }

            // The first eligible subscription, in the order the server returned them, is used.
            var eligible = eligibility.Subscriptions.FirstOrDefault(x => x.IsEligible);
            if (eligible == null)
            {
                showMessage(EmergencyLicenseFeedback.ForError("EMERGENCY_NOT_ELIGIBLE"));
                return false;
            }

            if (!await confirm())
            {
                return false;
            }

            using var response = await http.PostAsJsonAsync("api/License/RequestEmergencyLicense", new { subscriptionId = eligible.SubscriptionId });
            var result = await response.Content.ReadFromJsonAsync<EmergencyResult>(new JsonSerializerOptions(JsonSerializerDefaults.Web));
            if (!response.IsSuccessStatusCode || result?.Success != true)
            {
                showMessage(EmergencyLicenseFeedback.ForError(result?.Error));
                return false;
            }

            // Refreshes before the success message; the default refresh does nothing while the hub
            // is disconnected.
            await refreshLicense();
            showMessage($"Emergency certificate activated. Valid until {FormatDate(result.NotAfterUtc)}. Restore a regular license in Calvavio Cloud before it expires.");
            return true;
        }
        catch (Exception e)
        {
            Serilog.Log.Error(e.EnrichPossibleApiException(), "Emergency license request failed.");
            // Any exception, including the 20-second timeout, shows the generic CLOUD_UNAVAILABLE
            // message.
            showMessage(EmergencyLicenseFeedback.ForError("CLOUD_UNAVAILABLE"));
            return false;
        }
    }

    /// <summary>
    /// Null gives "unknown"; otherwise the value is shown in local time with the culture's short
    /// date and time pattern "g". ToLocalTime treats a value of unspecified kind as UTC.
    /// </summary>
    private static string FormatDate(DateTime? value)
    {
        return value == null ? "unknown" : value.Value.ToLocalTime().ToString("g");
    }

    /// <summary>
    /// Offline activation: the server creates a request, the user enters the code Cloud shows, and
    /// the code is applied with the request nonce. The result is the LicenseActive flag of the
    /// reloaded info, so an accepted code can still return false.
    /// </summary>
    public async Task<bool> RequestOfflineLicenseV2Async()
    {
        try
        {
            var connection = LicenseClientContext.Instance;
            var connector = connection.HubConnector;
            var api = connection.ErcCoreApi;
            if (connector?.ConnectionState != HubConnectionState.Connected || api == null)
            {
                return false;
            }

            var request = await api.CreateOfflineLicenseV2RequestAsync();
            // A request is used only if it has a QR code and a nonce, uses protocol 2 and has 25
            // or 30 code symbols; otherwise the method returns false without a message.
            if (request?.PngQRCode == null || string.IsNullOrWhiteSpace(request.RequestNonce)
                || request.ProtocolVersion != 2 || request.CodeSymbolCount is not (25 or 30))
            {
                return false;
            }

            var qrData = new RequestSignatureViewModel(request.PngQRCode, request.RequestNonce,
                "Use a cloud account with an active license. Enter the activation code shown by Cloud.",
                request.DirectUrl, request.CodeSymbolCount, false);
            var dialog = new RequestSignatureDialog(qrData) { Owner = System.Windows.Application.Current.MainWindow };
            if (dialog.ShowDialog() != true)
            {
                return false;
            }

            var result = await api.ApplyOfflineLicenseV2CodeAsync(new DtoApplyOfflineLicenseV2Code
            {
                RequestNonce = request.RequestNonce,
                Code = qrData.Serial
            });
            if (result != OfflineManualLicenseV2Issue.None)
            {
                // The rejection reason is shown by the enum value's name.
                RadMessageBox.Show($"The offline certificate was not accepted: {result}", MessageBoxButton.OK);
                return false;
            }

            var info = await api.GetLicenseInfoAsync();
            _model.UpdateFromDto(info);
            return info.LicenseActive;
        }
        catch (Exception e)
        {
            Serilog.Log.Error(e.EnrichPossibleApiException(), "Exception inside RequestOfflineLicenseV2Async");
            await UpdateLicenseInfoAsync();
            return false;
        }
    }
}
