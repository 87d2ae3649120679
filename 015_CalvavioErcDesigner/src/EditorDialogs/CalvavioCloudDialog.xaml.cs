/*
 * Shows and manages the link between the connected Calvavio Server and Calvavio Cloud. Loading and
 * Refresh fetch a CloudStatus through the injected CloudLoginService, cache it in _status and
 * render it into labels, a colored border and button states. Sign in goes through the shared
 * CloudConnectionState, while Logout asks for confirmation and calls LogoutAsync; each refreshes
 * on success. Service calls run inside RunBusyAsync, whose finally sets the Sign in and Logout
 * states again from _status.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Calvavio.ErcDesigner.CoreConnection;
using Calvavio.ErcDesigner.Services.Cloud;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Input;

namespace Calvavio.ErcDesigner.EditorDialogs
{
    public partial class CalvavioCloudDialog : RadWindow
    {
        private readonly CloudLoginService _cloudLoginService;
        /// <summary>
        /// Last loaded status, or null before the first load or when loading returned null; SetBusy
        /// reads it to decide which actions to enable.
        /// </summary>
        private CloudStatus? _status;

        public CalvavioCloudDialog(CloudLoginService cloudLoginService)
        {
            _cloudLoginService = cloudLoginService;
            InitializeComponent();
        }

        private async void RadWindow_Loaded(object sender, RoutedEventArgs e)
        {
            await RefreshStatusAsync();
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            await RefreshStatusAsync();
        }

        private async void SignInButton_Click(object sender, RoutedEventArgs e)
        {
            // Sign in uses the shared CloudConnectionState rather than _cloudLoginService and is
            // not wrapped in RunBusyAsync, so the buttons stay enabled while it runs.
            CloudLoginResult result = await CloudConnectionState.Instance.SignInAsync();
            if (!result.Success)
            {
                // A PAIRING_CANCELLED error closes silently, and CloudLoginService.LinkErrorText
                // turns any other error code into text; the status is not refreshed on failure.
                if (result.Error != "PAIRING_CANCELLED")
                    MessageBox.Show(CloudLoginService.LinkErrorText(result.Error), "Calvavio Cloud", MessageBoxButton.OK);
                return;
            }
            await RefreshStatusAsync();
        }

        private async void LogoutButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult answer = MessageBox.Show(
                "Unlink this Calvavio Server from your Cloud account? Its Cloud connection and credentials will be removed. Its license remains available for linking again.",
                "Calvavio Cloud",
                MessageBoxButton.YesNo);
            if (answer != MessageBoxResult.Yes) return;

            // RefreshStatusAsync below nests a second RunBusyAsync, so the inner finally already
            // clears the busy state and the outer finally clears it again with the same result.
            await RunBusyAsync(async () =>
            {
                CloudLogoutResult result = await _cloudLoginService.LogoutAsync();
                if (!result.Success)
                {
                    MessageBox.Show("Calvavio Cloud server unlink failed.\n\n" + result.Error, "Calvavio Cloud", MessageBoxButton.OK);
                    return;
                }
                await RefreshStatusAsync();
            });
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        private async Task RefreshStatusAsync()
        {
            await RunBusyAsync(async () =>
            {
                // Assigning _status before rendering matters, because the finally in RunBusyAsync
                // calls SetBusy, which sets the button states from this field. If GetStatusAsync
                // throws, nothing is rendered and the old status stays.
                _status = await _cloudLoginService.GetStatusAsync();
                RenderStatus(_status);
            });
        }

        private void RenderStatus(CloudStatus? status)
        {
            string coreUrl = ConnectionService.Instance.BaseUrl;
            CoreServerText.Text = string.IsNullOrWhiteSpace(coreUrl) ? "No Calvavio Server connection" : coreUrl;

            if (status == null)
            {
                SetStatusBorder(false);
                AccountText.Text = "Unknown";
                LinkedCoreText.Text = "Unknown";
                DesignerAiText.Text = "Unavailable";
                StatusText.Text = "Cloud status could not be loaded.";
                ExplanationText.Text = "";
                SignInButton.IsEnabled = false;
                LogoutButton.IsEnabled = false;
                return;
            }

            // The border summarizes the whole state: enabled only when this server is linked,
            // logged in, and Designer AI is available. It is therefore not a raw login indicator.
            SetStatusBorder(status is { IsConfigured: true, IsLoggedIn: true, HasDesignerAi: true });
            AccountText.Text = status.IsLoggedIn ? DisplayAccount(status) : "Not linked";
            // The room id decides whether the server counts as linked, but the id shown is the
            // installation id, which may still be null and then reads as installation pending.
            LinkedCoreText.Text = status.LinkedRoomId.HasValue
                ? Fallback(status.LinkedRoomName, "Linked Calvavio Server") + " (" + ShortId(status.LinkedInstallationId) + ")"
                : "This Calvavio Server is not linked to Calvavio Cloud yet";
            DesignerAiText.Text = status.HasDesignerAi ? "Available for this account" : "Unavailable";
            StatusText.Text = BuildStatusLine(status);
            ExplanationText.Text = BuildExplanation(status);

            // Sign in needs a configured server that is not logged in, and Logout a configured,
            // logged-in one; an unconfigured server gets neither, and SetBusy applies the same
            // rules.
            SignInButton.IsEnabled = status.IsConfigured && !status.IsLoggedIn;
            LogoutButton.IsEnabled = status.IsConfigured && status.IsLoggedIn;
        }

        private void SetStatusBorder(bool cloudEnabled)
        {
            StatusBorder.BorderThickness = new Thickness(2);
            StatusBorder.BorderBrush = new SolidColorBrush(
                cloudEnabled ? Color.FromRgb(43, 164, 161) : Color.FromRgb(179, 64, 74));
        }

        /// <summary>
        /// Checks run from the broadest state down: not configured, not logged in, then for a
        /// logged-in server a general error, a license-link error and missing Designer AI. The
        /// not-configured text appends status.Error, which may be empty.
        /// </summary>
        private static string BuildStatusLine(CloudStatus status)
        {
            if (!status.IsConfigured)
                return $"Cloud is not configured on this Calvavio Server. {status.Error}";
            if (!status.IsLoggedIn)
                return "Ready to link.";

            if (!string.IsNullOrWhiteSpace(status.Error))
                return status.Error!;
            if (!string.IsNullOrWhiteSpace(status.LicenseLinkError))
                return LicenseLinkErrorText(status.LicenseLinkError!);
            if (!status.HasDesignerAi)
                return "Cloud connected. This Calvavio Server is not linked with an active license yet.";
            return "Cloud connected. This licensed Calvavio Server can use Designer AI.";
        }

        /// <summary>
        /// Unlike BuildStatusLine, HasDesignerAi is tested before LicenseLinkError here, so a
        /// server with Designer AI and a leftover link error shows the error in the status line but
        /// the positive explanation.
        /// </summary>
        private static string BuildExplanation(CloudStatus status)
        {
            if (!status.IsConfigured)
                return "Ask the administrator to configure the Cloud API on the Calvavio Server.";
            if (!status.IsLoggedIn)
                return "Link this Calvavio Server with the temporary code. Choose the Cloud room and subscription in your browser.";
            if (status.HasDesignerAi)
                return "This licensed Calvavio Server can use the Calvavio Cloud gateway for Designer AI while the OpenAI key stays server-side.";
            if (!string.IsNullOrWhiteSpace(status.LicenseLinkError))
                return LicenseLinkErrorText(status.LicenseLinkError!);
            return "This Calvavio Server can still run locally. Designer AI becomes available after linking it to an active Cloud subscription.";
        }

        /// <summary>
        /// Known codes get fixed wording, and any other code is embedded in the generic sentence,
        /// so FOO becomes Automatic license linking failed (FOO).
        /// </summary>
        private static string LicenseLinkErrorText(string error)
        {
            return error switch
            {
                "CLAIM_NOT_FOUND" => "The local server license is not available in this Cloud environment.",
                "SUBSCRIPTION_ALREADY_CLAIMED" => "The local server license is already linked to another Cloud account.",
                "LOCAL_ACTIVATION_KEY_NOT_AVAILABLE" => "Core could not read the activation key belonging to its local license.",
                _ => "Automatic license linking failed (" + error + ").",
            };
        }

        /// <summary>
        /// The finally re-enables the buttons even when action throws; the exception still reaches
        /// the async void handler.
        /// </summary>
        private async Task RunBusyAsync(Func<Task> action)
        {
            SetBusy(true);
            try
            {
                await action();
            }
            finally
            {
                SetBusy(false);
            }
        }

        private void SetBusy(bool busy)
        {
            RefreshButton.IsEnabled = !busy;
            // When _status is null both conditions are false, so Sign in and Logout stay disabled
            // after the busy state ends.
            SignInButton.IsEnabled = !busy && (_status?.IsConfigured == true && _status?.IsLoggedIn != true);
            LogoutButton.IsEnabled = !busy && (_status?.IsConfigured == true && _status?.IsLoggedIn == true);
        }

        private static string DisplayAccount(CloudStatus status)
        {
            if (!string.IsNullOrWhiteSpace(status.DisplayName))
            {
                if (!string.IsNullOrWhiteSpace(status.Email))
                    return status.DisplayName + " (" + status.Email + ")";
                return status.DisplayName!;
            }
            return Fallback(status.Email, "Signed in");
        }

        private static string Fallback(string? value, string fallback)
        {
            return string.IsNullOrWhiteSpace(value) ? fallback : value!;
        }

        private static string ShortId(Guid? id)
        {
            // Format D puts eight hex digits before the first hyphen, so the slice yields exactly
            // that first group; a null id yields installation pending.
            return id?.ToString("D")[..8] ?? "installation pending";
        }
    }
}
