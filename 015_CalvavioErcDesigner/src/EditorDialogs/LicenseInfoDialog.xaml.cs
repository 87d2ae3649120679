/*
 * Shows a server's license and Cloud-link status and offers actions that change them: linking,
 * opening the portal, key activation, offline and emergency certificates, legacy renewal and
 * unlinking. Every displayed string is computed from shared Cloud and connection singletons plus
 * either a passed-in license model or the service's own. A change on any of those sources
 * re-raises notifications for all the derived properties. Long-running actions go through
 * RunAsync, which serialises them and disables the action panel and the close button. Most actions
 * finish with RefreshAsync, and the dialog also refreshes once on Loaded.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Calvavio.ErcDesigner.CoreConnection;
using Calvavio.ErcDesigner.Services.Cloud;
using Calvavio.ErcDesigner.ViewModels;

namespace Calvavio.ErcDesigner.EditorDialogs
{
    public partial class LicenseInfoDialog : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// The Designer's licence model, or the one handed over by a client with its own core
        /// connection (the Game Host), whose connection Connection then exposes.
        /// </summary>
        public Calvavio.ErcBasicsUi.Models.LicenseModel License => _license ?? LicenseService.Instance.LicenseModel;
        /// <summary>
        /// When null, License falls back to the license service's model, and RefreshAsync refreshes
        /// through the service instead of the core.
        /// </summary>
        private readonly Calvavio.ErcBasicsUi.Models.LicenseModel? _license;
        public CloudConnectionState Cloud => CloudConnectionState.Instance;
        public LicenseClientContext Connection => LicenseClientContext.Instance.ConnectionModel;
        /// <summary>
        /// Used when no server is selected.
        /// </summary>
        public string ServerName => Connection.SelectedServer?.ComputerName ?? "Calvavio Server";

        /// <summary>
        /// Renewal is offered only for a legacy certificate whose status is known while the server
        /// is connected.
        /// </summary>
        public bool CanRenewLegacy => Connection.Connected && License.StatusAvailable && License.CertificateKind == "legacy";

        /// <summary>
        /// The checks run in order: unknown status first, then a missing certificate, then the
        /// kind. For example, StatusAvailable false gives "Not available" even if a kind is set,
        /// and an unrecognised kind gives "None reported".
        /// </summary>
        public string CertificateType =>
            !License.StatusAvailable ? "Not available" :
            License.CurrentError == Calvavio.ErcBasics.Types.CertificateErrorType.NoCertificate ? "No certificate" :
            License.CertificateKind switch
            {
                "online" => "Cloud certificate",
                "offline" => "Offline certificate",
                "emergency" => "Temporary emergency certificate",
                "legacy" => "Legacy certificate",
                _ => "None reported"
            };

        /// <summary>
        /// DateTime.MinValue is treated as "no expiry known". Otherwise the time is converted to
        /// local time and shown in the "g" format: short date plus short time in the current
        /// culture.
        /// </summary>
        public string CertificateExpiry =>
            !License.StatusAvailable || License.CurrentError == Calvavio.ErcBasics.Types.CertificateErrorType.NoCertificate || License.ExpiryTime == DateTime.MinValue ?
            "Not available" : License.ExpiryTime.ToLocalTime().ToString("g");

        /// <summary>
        /// Custom guidance appears only when status is known but the license is inactive; every
        /// other case shows the model's own LongMessage.
        /// </summary>
        public string CertificateGuidance =>
            (License.StatusAvailable && !License.LicenseActive) ?
            (Cloud.IsConnected ? "Open Calvavio Cloud to restore or assign a license. Core downloads its certificate automatically while online." : "Link this server to Calvavio Cloud to assign a license, or use an existing activation key under Other activation options.") :
            License.LongMessage;

        public string CloudGuidance =>
            Connection.Connected ? (Cloud.IsConnected ?
            "Restore an existing subscription, purchase a license or assign an available license to this server. Start here for normal license changes." :
            (Cloud.CanSignIn ? "This server is not linked to Cloud. Link it to your account first, then assign a license. You can also manage your account in the Cloud portal." : "Cloud status is unavailable. Check the server connection and Cloud settings, or contact Calvavio for help.")) :
            "Connect to your Calvavio Server to check its license and Cloud link.";

        public string EmergencyGuidance =>
            Cloud.IsConnected ? "We will check whether this account has emergency access before asking you to confirm." :
            "Emergency access requires a Cloud link and an eligible account. Use Link server to Cloud above first.";

        /// <summary>
        /// Set while RunAsync runs an action, so a second click is ignored rather than queued.
        /// </summary>
        private bool _busy;
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public LicenseInfoDialog(Calvavio.ErcBasicsUi.Models.LicenseModel? license = null)
        {
            _license = license;
            InitializeComponent();
            // This keeps an 80-pixel margin below the work area with a floor of 360. A 1040-high
            // area gives 960, and a 400-high area gives 360.
            MaxHeight = Math.Max(360, SystemParameters.WorkArea.Height - 80);
            DataContext = this;
            License.PropertyChanged += StatusChanged;
            Cloud.PropertyChanged += StatusChanged;
            Connection.PropertyChanged += StatusChanged;
            // The sources are singletons or external models that can outlive the window. Without
            // unsubscribing, their handlers would keep this closed dialog reachable and keep
            // raising notifications on it.
            Closed += (_, _) => { License.PropertyChanged -= StatusChanged; Cloud.PropertyChanged -= StatusChanged; Connection.PropertyChanged -= StatusChanged; };
            Loaded += async (_, _) => await RunAsync("Checking license status…", RefreshAsync);
        }

        private void StatusChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The property that changed is ignored; all seven derived properties are re-announced,
            // since each reads several sources.
            foreach (string property in new[] { nameof(ServerName), nameof(CertificateType), nameof(CertificateExpiry), nameof(CertificateGuidance), nameof(CloudGuidance), nameof(EmergencyGuidance), nameof(CanRenewLegacy) })
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(property));
        }

        /// <summary>
        /// Cloud state is refreshed before the license, so guidance that reads both sees the
        /// updated link state.
        /// </summary>
        private async Task RefreshAsync()
        {
            await Cloud.RefreshAsync();
            // A handed-over licence is read again from its own core.
            if (_license == null) await LicenseService.Instance.UpdateLicenseInfoAsync();
            else if (Connection.ErcCoreApi is { } core) License.UpdateFromDto(await core.GetLicenseInfoAsync());
        }

        private async Task RunAsync(string progress, Func<Task> action)
        {
            if (_busy) return;
            _busy = true; ActionsPanel.IsEnabled = false; CloseButton.IsEnabled = false; Feedback.Text = progress;
            // Progress text is cleared only if the action did not replace it, so result messages
            // set inside the action remain visible.
            try { await action(); if (Feedback.Text == progress) Feedback.Text = ""; }
            catch (Exception ex) { Serilog.Log.Warning(ex, "License action failed."); Feedback.Text = "This action could not be completed. Check the server connection and try again, or contact Calvavio for help."; }
            finally { _busy = false; ActionsPanel.IsEnabled = true; CloseButton.IsEnabled = true; }
        }

        private async void Link_Click(object sender, RoutedEventArgs e) => await RunAsync("Waiting for Cloud link…", async () => {
            CloudLoginResult result = await Cloud.SignInAsync();
            // A cancelled pairing shows no error; any other failure is mapped to readable text.
            // The refresh runs either way.
            if (!result.Success && result.Error != "PAIRING_CANCELLED") Feedback.Text = CloudLoginService.LinkErrorText(result.Error);
            await RefreshAsync();
        });

        private void Cloud_Click(object sender, RoutedEventArgs e)
        {
            // This runs synchronously and outside RunAsync, so it is neither blocked by nor blocks
            // a running action.
            try { CloudLoginService.OpenCloudPortal(); Feedback.Text = "Opened Calvavio Cloud. Select this server to manage its license."; }
            catch (Exception ex) { Serilog.Log.Warning(ex, "Cloud portal could not be opened."); Feedback.Text = "The Cloud portal could not be opened. Check the Cloud portal address in the application settings."; }
        }

        private async void Legacy_Click(object sender, RoutedEventArgs e) => await RunAsync("Waiting for activation key…", async () => {
            LicenseViewModel model = new LicenseViewModel();
            LicenseDialog dialog = new(model) { Owner = this };
            // ShowDialog returns only after Closed has fired, so the task is already complete when
            // awaited. Asynchronous continuations keep the rest of the action from running inside
            // the Closed handler.
            TaskCompletionSource<bool> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
            dialog.Closed += (_, _) => completion.TrySetResult(dialog.DialogResult == true);
            dialog.ShowDialog();
            if (!await completion.Task) return;
            Feedback.Text = "Activating legacy license…";
            // The key is the hyphenated form that LicenseDialog wrote into the model.
            bool success = await LicenseService.Instance.ActivateLicenseAsync(model.ActivationKey);
            await RefreshAsync();
            // Success needs both the service call and the refreshed model to report an active
            // license.
            Feedback.Text = success && License.LicenseActive ? "Legacy license activated." : "The legacy license could not be activated. Check the key or manage your license in Calvavio Cloud.";
        });

        /// <summary>
        /// On failure no message is set, so the progress text stays unchanged and RunAsync clears
        /// it, leaving the feedback empty.
        /// </summary>
        private async void Offline_Click(object sender, RoutedEventArgs e) => await RunAsync("Preparing offline activation…", async () => { if (await LicenseService.Instance.RequestOfflineLicenseV2Async()) Feedback.Text = "Offline certificate installed."; await RefreshAsync(); });

        private async void RenewLegacy_Click(object sender, RoutedEventArgs e) => await RunAsync("Renewing legacy certificate…", async () => { bool success = await LicenseService.Instance.RenewLicenseAsync(); await RefreshAsync(); Feedback.Text = success ? "Legacy certificate renewed." : "The certificate was not renewed. Try again or manage your license in Calvavio Cloud."; });

        private async void Emergency_Click(object sender, RoutedEventArgs e) => await RunAsync("Checking emergency access…", async () => {
            // Returning here skips the service call and the refresh entirely.
            if (!Cloud.IsConnected) { Feedback.Text = EmergencyLicenseFeedback.ForError("CLOUD_INSTALLATION_NOT_LINKED"); return; }
            // The service receives a confirmation callback that shows an owned
            // EmergencyLicenseDialog, and a callback that writes its messages into Feedback.
            await LicenseService.Instance.RequestEmergencyLicenseAsync(LicenseClientContext.Instance.BaseUrl,
                () => { EmergencyLicenseDialog dialog = new() { Owner = this }; return dialog.ConfirmAsync(); },
                message => Feedback.Text = message);
            await RefreshAsync();
        });

        private async void Unlink_Click(object sender, RoutedEventArgs e)
        {
            // The confirmation is asked before RunAsync, so if another action is running the user
            // can confirm and then nothing happens.
            if (System.Windows.MessageBox.Show("Unlink this server from your Cloud account? You can link it again later.", "Calvavio Cloud", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
            await RunAsync("Unlinking server…", async () => { CloudLogoutResult result = await Cloud.SignOutAsync(); Feedback.Text = result.Success ? "Server unlinked from Cloud." : "The server could not be unlinked. Check its internet connection and try again."; });
        }

        /// <summary>
        /// This is unguarded, but the close button is disabled while an action runs.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
