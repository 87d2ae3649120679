/*
 * Preferences window. It can open on its second tab and restricts some text boxes to digits. It
 * hands path changes and release notes to the view model and helpers. The log-file button collects
 * a support request in a child dialog, then sends the logs. The button stays disabled while the
 * send is in progress.
 */
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcDesigner.ViewModels;

using Calvavio.ErcBasicsUi.Helpers;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Calvavio.ErcDesigner.EditorDialogs
{
    public partial class EditPreferences : Telerik.Windows.Controls.RadWindow
    {
        private readonly PreferencesViewModel _model;

        //Full constructor
        public EditPreferences (PreferencesViewModel model, bool openAdvancedFeatures = false)
        {
            _model = model;
            // Here DataContext is set before InitializeComponent, unlike the other dialogs.
            DataContext = _model;

            InitializeComponent();

            if (openAdvancedFeatures)
            {
                // Index 1 is the second tab, shown when the caller asks to open the advanced
                // features.
                preferencesTabs.SelectedIndex = 1;
            }
        }

        //Close Button
        private void BtnClose_Click (object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// async void is required for an event handler, so any exception from ChangePathAsync goes
        /// to the dispatcher rather than to a caller.
        /// </summary>
        private async void ChangePathButton_Click (object sender, RoutedEventArgs e)
        {
            await _model.ChangePathAsync();
        }

        private void ReleaseNotesButton_Click (object sender, RoutedEventArgs e)
        {
            ReleaseHistoryLinks.Open(_model.VersionModel.ApplicationType);
        }

        private void TextBox_PreviewTextInput (object sender, TextCompositionEventArgs e)
        {
            // The pattern matches any character that is not a digit. Setting Handled to true drops
            // the typed text, so "7" is accepted and "a" or "-" is rejected.
            Regex regex = new Regex("[^0-9]+");

            e.Handled = regex.IsMatch(e.Text);
        }

        private async void OpenLogFileDialogButton_Click (object sender, RoutedEventArgs e)
        {
            var viewModel = RoomDirector.Instance.RoomSettingsViewModel.LogFileViewModel;
            var dlg = new LogFileDialog(viewModel)
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            // ShowDialog returning false or null both count as cancelled, and nothing is sent.
            if (dlg.ShowDialog() != true) return;

            // The button is disabled during the await so a second click cannot start a parallel
            // send. The finally block enables it again after success or failure.
            openLogFileUploaderButton.IsEnabled = false;

            try
            {
                await Services.SupportService.SendLogsAsync(viewModel.TicketNumber, viewModel.SelectedPeriod);

                RadMessageBox.Show("Log files sent successfully.");
            }
            catch (System.Exception ex)
            {
                // Any exception from sending is caught and shown with its message instead of
                // ending the handler.
                RadMessageBox.Show($"The log files could not be sent due to an error. {ex.Message}.");
            }
            finally
            {
                openLogFileUploaderButton.IsEnabled = true;
            }
        }
    }
}
