/*
 * Keeps one shared record of whether the connected Core is linked to Calvavio Cloud, whether
 * Designer AI is usable, and what the UI should show or offer about it. Status comes from the
 * login service and is stored by ApplyStatus. It is refreshed on Core connect, on license
 * activation, after sign-in or sign-out, and on a 10-second dispatcher timer. User operations and
 * background refreshes take turns on one semaphore, so only one of them runs at a time. State
 * changes are moved onto the WPF dispatcher, which then raises change notifications for the many
 * computed display properties.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Calvavio.ErcBasicsUi.Models;
using Calvavio.ErcCoreWebClient;
using Calvavio.ErcDesigner.CoreConnection;
using Calvavio.ErcDesigner.EditorDialogs;
using Serilog;

namespace Calvavio.ErcDesigner.Services.Cloud;

/// <summary>
/// Keeps Cloud state that should automatically follow Core availability and login events.
/// </summary>
public sealed class CloudConnectionState : INotifyPropertyChanged
{
    /// <summary>
    /// Performs the Cloud login, logout, online license refresh and status queries that feed
    /// _status.
    /// </summary>
    private readonly CloudLoginService _loginService = new CloudLoginService();
    /// <summary>
    /// Single-slot lock shared by refresh, sign-in, sign-out and the background refreshes. The
    /// timer tick uses WaitAsync(0) so it skips a round instead of queueing behind a long sign-in.
    /// </summary>
    private readonly SemaphoreSlim _operationLock = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Guards only the swap of _signInCancellation, so that overlapping SignInAsync calls see a
    /// consistent current source.
    /// </summary>
    private readonly object _signInCancellationLock = new object();
    /// <summary>
    /// Records connection observations and decides when the connection warning and the startup
    /// expiry notice are due.
    /// </summary>
    private readonly CloudLicenseAttention _attention = new CloudLicenseAttention();
    /// <summary>
    /// Latest Cloud status. ApplyStatus replaces it, but ApplyUnavailableStatus changes the
    /// existing object in place before reapplying it.
    /// </summary>
    private CloudStatus _status;
    private bool _isBusy;
    /// <summary>
    /// Source of the sign-in that is currently running. A newer SignInAsync cancels it.
    /// </summary>
    private CancellationTokenSource _signInCancellation;
    /// <summary>
    /// When true, the unavailable-AI notice is hidden even though Designer AI is unavailable.
    /// </summary>
    private bool _isDesignerAiAvailabilityNoticeSuppressed;
    /// <summary>
    /// Owns the pending delay that ends suppression. Replacing it cancels the older delay, so only
    /// the latest suppression window counts.
    /// </summary>
    private CancellationTokenSource _availabilityNoticeDelayCancellation;
    private readonly DispatcherTimer _licenseStatusTimer;
    /// <summary>
    /// Keeps ticks from overlapping, because the async void tick handler can still be awaiting when
    /// the next tick fires.
    /// </summary>
    private bool _statusRefreshRunning;

    /// <summary>
    /// Private so that only Instance exists. The event subscriptions made here last as long as the
    /// singleton.
    /// </summary>
    private CloudConnectionState()
    {
        LicenseClientContext.Instance.ConnectionModel.PropertyChanged += ConnectionModel_PropertyChanged;
        LicenseService.Instance.LicenseModel.PropertyChanged += LicenseModel_PropertyChanged;
        // Starts from a non-null "not connected" status so every property has data before the
        // first refresh. If Core is already connected, the first timer tick replaces it.
        ApplyStatus(new CloudStatus { Error = "CORE_NOT_CONNECTED" });
        // DispatcherTimer ticks on the dispatcher of the thread that creates the singleton, so the
        // tick handler runs on that thread.
        _licenseStatusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        _licenseStatusTimer.Tick += RefreshLicenseStatus;
        _licenseStatusTimer.Start();
    }

    /// <summary>
    /// Gets the shared Cloud status observed by the Main menu and About dialog.
    /// </summary>
    public static CloudConnectionState Instance { get; } = new CloudConnectionState();

    /// <summary>
    /// Raised for the computed properties below. Values are read back through the getters, not
    /// stored.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Gets a value indicating whether the connected Core is configured for Cloud and linked to it.
    /// </summary>
    public bool IsConnected => LicenseClientContext.Instance.ConnectionModel.Connected &&
                               (_status?.IsConfigured ?? false) &&
                               (_status.IsLinked || _status.IsLoggedIn);

    /// <summary>
    /// Gets a value indicating whether Core should be able to call Calvavio Cloud.
    /// </summary>
    public bool IsReachable => IsConnected && string.IsNullOrWhiteSpace(_status?.Error);

    /// <summary>
    /// Gets a short attention message from the license status, or when the Cloud connection of an online license is interrupted.
    /// </summary>
    public string AttentionText
    {
        // License messages take priority over the Cloud connection warning. Nothing is shown until
        // Core is connected and has reported a license status.
        get
        {
            var license = LicenseService.Instance.LicenseModel;
            if (!LicenseClientContext.Instance.Connected || !license.StatusAvailable)
            {
                return string.Empty;
            }
            if (!string.IsNullOrEmpty(license.AttentionMessage))
            {
                return license.AttentionMessage;
            }
            // The interruption warning applies only to an active online certificate whose
            // connection history in _attention calls for it. The expiry is shown in local time in
            // the short "g" format.
            if (license.LicenseActive && license.CertificateKind == "online" &&
                _attention.HasConnectionWarning(DateTime.UtcNow))
            {
                return "Cloud connection interrupted. License valid until " +
                       license.ExpiryTime.ToLocalTime().ToString("g") +
                       ". Check the connection or link this server again.";
            }
            return string.Empty;
        }
    }

    /// <summary>
    /// Derived from AttentionText, so both are always raised together.
    /// </summary>
    public bool AttentionVisible => !string.IsNullOrEmpty(AttentionText);

    /// <summary>
    /// Gets a value indicating whether Designer AI can be used right now.
    /// </summary>
    public bool IsDesignerAiAvailable =>
        IsConnected &&
        LicenseService.Instance.LicenseModel.LicenseActive &&
        (_status?.HasDesignerAi ?? false) &&
        string.IsNullOrWhiteSpace(_status.Error);

    /// <summary>
    /// Indicates that the existing unavailable-AI notice should be displayed.
    /// </summary>
    public bool IsDesignerAiAvailabilityNoticeVisible =>
        !IsDesignerAiAvailable &&
        !_isDesignerAiAvailabilityNoticeSuppressed;

    /// <summary>
    /// Gets a value indicating whether the server supports Cloud sign-in and is not already linked.
    /// </summary>
    public bool CanSignIn => LicenseClientContext.Instance.ConnectionModel.Connected &&
                             (_status?.IsConfigured ?? false) &&
                             !IsConnected;

    /// <summary>
    /// Gets a value indicating whether the connected Core is linked to Cloud and can be unlinked.
    /// </summary>
    public bool CanSignOut => !_isBusy &&
                              LicenseClientContext.Instance.ConnectionModel.Connected &&
                              (_status?.IsConfigured ?? false) &&
                              IsConnected;

    /// <summary>
    /// Checks run in order from the Core connection, to the Cloud link, to Cloud reachability.
    /// IsConnected means the Cloud link here, not the Core socket.
    /// </summary>
    public string StatusText
    {
        get
        {
            if (!LicenseClientContext.Instance.ConnectionModel.Connected)
            {
                return "Connect to the server to check its Cloud link.";
            }
            if (!IsConnected)
            {
                return "This Calvavio Server is not linked to Cloud.";
            }
            if (!IsReachable)
            {
                return "This Calvavio Server is linked, but Cloud could not be reached.";
            }
            return "This Calvavio Server is linked to Cloud.";
        }
    }

    /// <summary>
    /// Specific error codes are checked before the link state. For example, Error
    /// "INSTALLATION_CREDENTIAL_REVOKED" shows the relink text even when IsConnected is false.
    /// </summary>
    public string ConnectionGuidance
    {
        get
        {
            if (!LicenseClientContext.Instance.ConnectionModel.Connected)
            {
                return string.Empty;
            }
            if (_status?.Error == "CLOUD_AUTH_NOT_CONFIGURED")
            {
                return "Cloud is not configured on this server. Check its Cloud settings or contact Calvavio for help.";
            }
            if (_status?.Error == "INSTALLATION_CREDENTIAL_REVOKED" ||
                _status?.Error == "INSTALLATION_CREDENTIAL_EXPIRED")
            {
                return "The Cloud link is no longer valid. Link this server again.";
            }
            // Covers every other non-blank error, including "CLOUD_STATUS_UNAVAILABLE" set by
            // ApplyUnavailableStatus.
            if (!string.IsNullOrWhiteSpace(_status?.Error))
            {
                return "Cloud could not be reached. A valid local certificate remains usable.";
            }
            return IsConnected
                ? string.Empty
                : "Link this server, then assign its license in Calvavio Cloud.";
        }
    }

    /// <summary>
    /// Shows account details only while linked. Otherwise it is empty, and HasAccountDetails is
    /// false.
    /// </summary>
    public string AccountText => IsConnected ? DisplayAccount(_status) : string.Empty;
    public bool HasAccountDetails => !string.IsNullOrWhiteSpace(AccountText);

    public string DesignerAiText
    {
        get
        {
            // The short-circuit reads _status.HasDesignerAi only after IsConnected has proven
            // _status non-null. On the other branch _status may be null, hence the
            // null-conditional below.
            if (!IsConnected || !_status.HasDesignerAi)
            {
                return string.IsNullOrWhiteSpace(_status?.LicenseLinkError)
                    ? "Unavailable"
                    : LicenseLinkErrorText(_status.LicenseLinkError);
            }
            return "Available";
        }
    }

    /// <summary>
    /// Short title for the unavailable-AI notice.
    /// </summary>
    public string DesignerAiAvailabilityTitle
    {
        // Uses the same order of checks as DesignerAiAvailabilityText, so the title and the body
        // always describe the same first failing condition.
        get
        {
            if (!LicenseClientContext.Instance.ConnectionModel.Connected)
            {
                return "Connect to Calvavio Core";
            }
            if (!LicenseService.Instance.LicenseModel.LicenseActive)
            {
                return "An active license is required";
            }
            // "!= true" also treats a null status as not configured.
            if (_status?.IsConfigured != true)
            {
                return "Cloud sign-in is not configured";
            }
            // Tests IsLoggedIn only, while IsConnected also accepts IsLinked. A status that is
            // linked but not logged in therefore reaches this branch.
            if (!_status.IsLoggedIn)
            {
                return "Link this Core to Calvavio Cloud";
            }
            if (!string.IsNullOrWhiteSpace(_status.Error))
            {
                return "Calvavio Cloud cannot be reached";
            }
            if (!string.IsNullOrWhiteSpace(_status.LicenseLinkError))
            {
                return "Server license could not be linked";
            }
            if (!_status.HasDesignerAi)
            {
                return "Designer AI is not licensed";
            }
            // Empty means every check passed and Designer AI is available.
            return string.Empty;
        }
    }

    /// <summary>
    /// Specific Designer AI status and the next useful action.
    /// </summary>
    public string DesignerAiAvailabilityText
    {
        get
        {
            if (!LicenseClientContext.Instance.ConnectionModel.Connected)
            {
                return "Designer is not connected to a Calvavio Core. Select the server in Main and connect first.";
            }
            if (!LicenseService.Instance.LicenseModel.LicenseActive)
            {
                return "The connected Calvavio Core has no valid license. Activate or renew its license to use Designer AI.";
            }
            if (_status?.IsConfigured != true)
            {
                return "This Calvavio Core does not support Cloud sign-in yet. Update or configure Core, then try again.";
            }
            if (!_status.IsLoggedIn)
            {
                return "Link this licensed Core to a Calvavio Cloud account to enable Designer AI.";
            }
            if (!string.IsNullOrWhiteSpace(_status.Error))
            {
                return "The Core could not verify its Cloud connection. Check the Core internet connection and try again.";
            }
            if (!string.IsNullOrWhiteSpace(_status.LicenseLinkError))
            {
                return LicenseLinkErrorText(_status.LicenseLinkError);
            }
            if (!_status.HasDesignerAi)
            {
                return "The signed-in Cloud account has no active Designer AI license linked to this Core.";
            }
            return string.Empty;
        }
    }

    /// <summary>
    /// Gets the clickable remediation represented by the notice.
    /// </summary>
    public DesignerAiAvailabilityAction DesignerAiAction
    {
        // The order decides the action. For example, connected, licensed, configured and not
        // logged in gives SignIn. Logged in with no error and no AI gives OpenCloudPortal. Any
        // other unavailable state, such as an error or a license link error, gives Retry.
        get
        {
            if (!LicenseClientContext.Instance.ConnectionModel.Connected ||
                !LicenseService.Instance.LicenseModel.LicenseActive)
            {
                return DesignerAiAvailabilityAction.OpenServerSettings;
            }
            if (_status?.IsConfigured == true && !_status.IsLoggedIn)
            {
                return DesignerAiAvailabilityAction.SignIn;
            }
            if (_status?.IsLoggedIn == true &&
                string.IsNullOrWhiteSpace(_status.Error) &&
                !_status.HasDesignerAi)
            {
                return DesignerAiAvailabilityAction.OpenCloudPortal;
            }
            if (!IsDesignerAiAvailable)
            {
                return DesignerAiAvailabilityAction.Retry;
            }
            return DesignerAiAvailabilityAction.None;
        }
    }

    /// <summary>
    /// Gets the text for the remediation button.
    /// </summary>
    public string DesignerAiAvailabilityActionText
    {
        get
        {
            switch (DesignerAiAction)
            {
                // One action covers both a disconnected Core and a missing license. The button
                // text tells them apart by reading Connected again.
                case DesignerAiAvailabilityAction.OpenServerSettings:
                    return LicenseClientContext.Instance.ConnectionModel.Connected
                        ? "Activate a license"
                        : "Open server settings";
                case DesignerAiAvailabilityAction.SignIn:
                    return "Link with Calvavio Cloud";
                case DesignerAiAvailabilityAction.OpenCloudPortal:
                    return "View licenses";
                case DesignerAiAvailabilityAction.Retry:
                    return "Try again";
                default:
                    return string.Empty;
            }
        }
    }

    /// <summary>
    /// SignIn stays enabled while busy because a new SignInAsync cancels the pending sign-in. Every
    /// other action waits until no operation is running.
    /// </summary>
    public bool CanPerformDesignerAiAvailabilityAction =>
        DesignerAiAction == DesignerAiAvailabilityAction.SignIn ||
        (!_isBusy && DesignerAiAction != DesignerAiAvailabilityAction.None);

    /// <summary>
    /// Calling again restarts the window. For example, suppressing for 30 s and then again 10 s
    /// later keeps the notice hidden until 40 s, because the first delay is cancelled.
    /// </summary>
    public void SuppressDesignerAiAvailabilityNotice(TimeSpan duration)
    {
        var previousCancellation = _availabilityNoticeDelayCancellation;
        previousCancellation?.Cancel();
        previousCancellation?.Dispose();

        var cancellation = new CancellationTokenSource();
        _availabilityNoticeDelayCancellation = cancellation;
        SetDesignerAiAvailabilityNoticeSuppressed(true);
        // Not awaited. The returned task only clears the flag once the delay completes without
        // being cancelled.
        _ = EndDesignerAiAvailabilityNoticeSuppressionAsync(duration, cancellation);
    }

    /// <summary>
    /// Waits behind any running operation, and is marked busy so sign-out and the other actions are
    /// disabled meanwhile.
    /// </summary>
    public async Task RefreshAsync()
    {
        await _operationLock.WaitAsync();
        SetBusy(true);
        try
        {
            await RefreshCoreAsync();
        }
        finally
        {
            SetBusy(false);
            _operationLock.Release();
        }
    }

    /// <summary>
    /// A newer sign-in cancels this one. If cancelled before getting the lock, it returns
    /// PAIRING_CANCELLED. If cancelled later, it returns the login result without refreshing.
    /// </summary>
    public async Task<CloudLoginResult> SignInAsync()
    {
        var cancellation = new CancellationTokenSource();
        lock (_signInCancellationLock)
        {
            _signInCancellation?.Cancel();
            _signInCancellation = cancellation;
        }

        // These flags let the finally block undo only the steps that were actually reached.
        var lockTaken = false;
        var busy = false;
        try
        {
            // The wait does not take the token, so a cancelled sign-in still waits for the lock
            // before returning.
            await _operationLock.WaitAsync();
            lockTaken = true;
            if (cancellation.IsCancellationRequested)
            {
                return CloudLoginResult.Fail("PAIRING_CANCELLED");
            }

            SetBusy(true);
            busy = true;
            var result = await _loginService.LoginAsync(true, cancellation.Token);
            if (!cancellation.IsCancellationRequested)
            {
                if (result.Success)
                {
                    // Updates the online license and then the local license info before reading
                    // status, so the status read afterwards reflects the newly linked license.
                    await _loginService.RefreshOnlineLicenseAsync(cancellation.Token);
                    await LicenseService.Instance.UpdateLicenseInfoAsync();

                    // Refresh the license once more in the background after a short delay.
                    _ = RefreshLicenseAfterPairingAsync();
                }
                // Runs after both successful and failed logins, so a failed attempt still shows
                // the current server state.
                await RefreshCoreAsync();
            }
            return result;
        }
        finally
        {
            if (busy)
            {
                SetBusy(false);
            }
            if (lockTaken)
            {
                _operationLock.Release();
            }
            // Clears the field only if a newer sign-in has not replaced it. Because this happens
            // under the lock before Dispose, a later caller either cancels this source first or
            // finds null.
            lock (_signInCancellationLock)
            {
                if (ReferenceEquals(_signInCancellation, cancellation))
                {
                    _signInCancellation = null;
                }
            }
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Status is refreshed even though the logout result is only returned, so the UI follows
    /// whatever state the server is left in.
    /// </summary>
    public async Task<CloudLogoutResult> SignOutAsync()
    {
        await _operationLock.WaitAsync();
        SetBusy(true);
        try
        {
            var result = await _loginService.LogoutAsync();
            await RefreshCoreAsync();
            return result;
        }
        finally
        {
            SetBusy(false);
            _operationLock.Release();
        }
    }

    /// <summary>
    /// Captures the connector and API before awaiting. If Core was reconnected meanwhile, the
    /// result belongs to the old connection and is discarded. Exceptions are never passed on to
    /// callers.
    /// </summary>
    private async Task RefreshCoreAsync(CancellationToken cancellationToken = default)
    {
        var connection = LicenseClientContext.Instance;
        var connector = connection.HubConnector;
        var api = connection.ErcCoreApi;
        try
        {
            var status = await _loginService.GetStatusAsync(cancellationToken);
            if (ReferenceEquals(connector, connection.HubConnector) &&
                ReferenceEquals(api, connection.ErcCoreApi))
            {
                ApplyStatus(status);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            Log.Debug("Background Cloud status refresh timed out.");
            if (ReferenceEquals(connector, connection.HubConnector) &&
                ReferenceEquals(api, connection.ErcCoreApi))
            {
                ApplyUnavailableStatus();
            }
        }
        catch (Exception)
        {
            if (ReferenceEquals(connector, connection.HubConnector) &&
                ReferenceEquals(api, connection.ErcCoreApi))
            {
                ApplyUnavailableStatus();
            }
        }
    }

    /// <summary>
    /// Keeps the previous configured and linked flags and only sets Error. IsConnected therefore
    /// stays true while IsReachable becomes false, and StatusText reads "linked, but Cloud could
    /// not be reached". With no previous status, an empty status reads as not configured.
    /// </summary>
    private void ApplyUnavailableStatus()
    {
        var status = _status ?? new CloudStatus();
        status.Error = "CLOUD_STATUS_UNAVAILABLE";
        ApplyStatus(status);
    }

    /// <summary>
    /// The 5-second delay happens outside the lock, so other operations can run meanwhile. Because
    /// the task is not awaited, failures are logged rather than thrown.
    /// </summary>
    private async Task RefreshLicenseAfterPairingAsync()
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(5));
            await _operationLock.WaitAsync();
            try
            {
                await _loginService.RefreshOnlineLicenseAsync();
                await LicenseService.Instance.UpdateLicenseInfoAsync();
                await RefreshCoreAsync();
            }
            finally
            {
                _operationLock.Release();
            }
        }
        catch (Exception ex)
        {
            Log.Information(ex, "Background Cloud license refresh after pairing did not complete.");
        }
    }

    /// <summary>
    /// Periodically refreshes the Cloud and license status with a bounded request
    /// and shows the expiry notice when it is due.
    /// </summary>
    private async void RefreshLicenseStatus(object sender, EventArgs e)
    {
        // Skips the tick while a refresh or user operation is running, or while Core is
        // disconnected.
        if (_statusRefreshRunning || _isBusy || !LicenseClientContext.Instance.ConnectionModel.Connected)
        {
            return;
        }
        // A zero timeout returns false at once when the lock is held, so the tick is dropped
        // instead of queued.
        if (!await _operationLock.WaitAsync(0))
        {
            return;
        }

        _statusRefreshRunning = true;
        try
        {
            // The 8-second limit stays below the 10-second interval. It bounds only the Cloud
            // status request, not the license info update.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            await RefreshCoreAsync(timeout.Token);
            await LicenseService.Instance.UpdateLicenseInfoAsync();
            var license = LicenseService.Instance.LicenseModel;
            // The expiry notice is shown only while the main window is visible and _attention
            // reports it is due. It opens without blocking.
            if (Application.Current?.MainWindow?.IsVisible == true &&
                _attention.ShouldShowStartupExpiryNotice(
                    license.StatusAvailable,
                    license.LicenseActive,
                    license.ExpiryTime,
                    DateTime.UtcNow))
            {
                new LicenseInfoDialog { Owner = Application.Current.MainWindow }.Show();
            }
        }
        catch (Exception ex)
        {
            // Catches everything because an exception escaping an async void handler would be
            // raised on the dispatcher.
            Log.Debug(ex, "Background license status refresh failed.");
        }
        finally
        {
            _statusRefreshRunning = false;
            _operationLock.Release();
        }
    }

    private async Task EndDesignerAiAvailabilityNoticeSuppressionAsync(
        TimeSpan duration,
        CancellationTokenSource cancellation)
    {
        try
        {
            // Cancellation means a newer call owns the suppression, so this one leaves the state
            // untouched.
            await Task.Delay(duration, cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // Covers a newer call that replaced the field just after this delay completed.
        if (!ReferenceEquals(_availabilityNoticeDelayCancellation, cancellation))
        {
            return;
        }

        _availabilityNoticeDelayCancellation = null;
        cancellation.Dispose();
        SetDesignerAiAvailabilityNoticeSuppressed(false);
    }

    private void SetDesignerAiAvailabilityNoticeSuppressed(bool isSuppressed)
    {
        // With no application dispatcher, the change runs on the current thread. Invoke is
        // synchronous, so the state is updated before this method returns.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(() => SetDesignerAiAvailabilityNoticeSuppressed(isSuppressed));
            return;
        }

        // An unchanged value raises no notification.
        if (_isDesignerAiAvailabilityNoticeSuppressed == isSuppressed)
        {
            return;
        }

        _isDesignerAiAvailabilityNoticeSuppressed = isSuppressed;
        NotifyPropertyChanged(nameof(IsDesignerAiAvailabilityNoticeVisible));
    }

    private void ConnectionModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Reacts only to changes of Connected. Other connection model properties are ignored.
        if (e.PropertyName != nameof(LicenseClientContext.Instance.ConnectionModel.Connected))
        {
            return;
        }

        // On disconnect, the license and Cloud state are reset immediately without taking the
        // operation lock, so stale server data disappears at once.
        if (!LicenseClientContext.Instance.ConnectionModel.Connected)
        {
            LicenseService.Instance.LicenseModel.MarkUnavailable();
            ApplyStatus(new CloudStatus { Error = "CORE_NOT_CONNECTED" });
            return;
        }

        _ = RefreshAsync();
    }

    private void LicenseModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // AttentionText reads several license fields, so it is re-raised for every license change.
        // A full refresh happens only when LicenseActive changes.
        NotifyPropertyChanged(nameof(AttentionText));
        NotifyPropertyChanged(nameof(AttentionVisible));
        if (e.PropertyName != nameof(LicenseModel.LicenseActive))
        {
            return;
        }

        NotifyDisplayProperties();
        if (LicenseService.Instance.LicenseModel.LicenseActive &&
            LicenseClientContext.Instance.ConnectionModel.Connected)
        {
            _ = RefreshAsync();
        }
    }

    /// <summary>
    /// Marshals to the UI thread, stores the status, and then records reachability computed from
    /// the new status so the connection warning history stays current.
    /// </summary>
    private void ApplyStatus(CloudStatus status)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(() => ApplyStatus(status));
            return;
        }

        _status = status;
        _attention.ObserveConnection(
            LicenseClientContext.Instance.BaseUrl,
            LicenseClientContext.Instance.Connected,
            IsReachable,
            DateTime.UtcNow);
        NotifyDisplayProperties();
    }

    /// <summary>
    /// Re-raises only the properties that may change with _isBusy.
    /// </summary>
    private void SetBusy(bool isBusy)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(() => SetBusy(isBusy));
            return;
        }

        _isBusy = isBusy;
        NotifyPropertyChanged(nameof(CanSignIn));
        NotifyPropertyChanged(nameof(CanSignOut));
        NotifyPropertyChanged(nameof(CanPerformDesignerAiAvailabilityAction));
    }

    /// <summary>
    /// Every computed property must be listed here, or bound views keep showing its old value after
    /// a status change.
    /// </summary>
    private void NotifyDisplayProperties()
    {
        NotifyPropertyChanged(nameof(IsConnected));
        NotifyPropertyChanged(nameof(IsReachable));
        NotifyPropertyChanged(nameof(AttentionText));
        NotifyPropertyChanged(nameof(AttentionVisible));
        NotifyPropertyChanged(nameof(CanSignIn));
        NotifyPropertyChanged(nameof(CanSignOut));
        NotifyPropertyChanged(nameof(StatusText));
        NotifyPropertyChanged(nameof(ConnectionGuidance));
        NotifyPropertyChanged(nameof(AccountText));
        NotifyPropertyChanged(nameof(HasAccountDetails));
        NotifyPropertyChanged(nameof(DesignerAiText));
        NotifyPropertyChanged(nameof(IsDesignerAiAvailable));
        NotifyPropertyChanged(nameof(IsDesignerAiAvailabilityNoticeVisible));
        NotifyPropertyChanged(nameof(DesignerAiAvailabilityTitle));
        NotifyPropertyChanged(nameof(DesignerAiAvailabilityText));
        NotifyPropertyChanged(nameof(DesignerAiAction));
        NotifyPropertyChanged(nameof(DesignerAiAvailabilityActionText));
        NotifyPropertyChanged(nameof(CanPerformDesignerAiAvailabilityAction));
    }

    /// <summary>
    /// Every caller in this class passes an explicit name, so the caller-member default is not
    /// used.
    /// </summary>
    private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// For example, "Ann" with "a@x" gives "Ann (a@x)", a name alone gives the name, an email alone
    /// gives the email, and neither gives an empty string.
    /// </summary>
    private static string DisplayAccount(CloudStatus status)
    {
        if (!string.IsNullOrWhiteSpace(status.DisplayName))
        {
            return string.IsNullOrWhiteSpace(status.Email)
                ? status.DisplayName
                : status.DisplayName + " (" + status.Email + ")";
        }
        if (!string.IsNullOrWhiteSpace(status.Email))
        {
            return status.Email;
        }
        return string.Empty;
    }

    /// <summary>
    /// Unknown codes are embedded in the generic text. For example, "X" gives "...could not be
    /// linked automatically (X)."
    /// </summary>
    private static string LicenseLinkErrorText(string error)
    {
        switch (error)
        {
            case "CLAIM_NOT_FOUND":
                return "The server license is valid locally, but is not available in this Cloud environment.";
            case "SUBSCRIPTION_ALREADY_CLAIMED":
                return "This server license is already linked to another Cloud account.";
            case "LOCAL_ACTIVATION_KEY_NOT_AVAILABLE":
                return "Core could not read the activation key belonging to its local license.";
            default:
                return "The server is linked, but its license could not be linked automatically (" + error + ").";
        }
    }
}
