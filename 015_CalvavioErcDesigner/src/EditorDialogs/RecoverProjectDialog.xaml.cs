/*
 * Asks whether to restore newer recovered changes, open the saved project, or cancel, and stores
 * the answer in Choice for the caller to read after closing.
 */
using System;
using System.Windows;

namespace Calvavio.ErcDesigner.EditorDialogs
{
    public partial class RecoverProjectDialog
    {
        /// <summary>
        /// Cancel leaves this at the enum's default value.
        /// </summary>
        internal RecoveryChoice Choice { get; private set; }

        internal RecoverProjectDialog(string projectName, DateTime recoveryTime, bool originalAvailable)
        {
            InitializeComponent();
            Explanation.Text = ExplanationFor(projectName, originalAvailable);
            // The g format gives short date and short time in the current culture.
            SavedTime.Text = $"Available changes saved: {recoveryTime:g}";
            // When the saved project cannot be opened, the option to open it is disabled and the
            // explanation switches to the backup wording.
            OpenSaved.IsEnabled = originalAvailable;
        }

        internal static string ExplanationFor(string projectName, bool originalAvailable)
        {
            return originalAvailable
                ? $"Newer changes are available for “{projectName}”. Designer may have closed unexpectedly last time, or the last Save may not have completed."
                : $"The saved project “{projectName}” cannot be opened. A backup of your changes is available. Designer may have closed unexpectedly last time, or saving may have been interrupted.";
        }

        private void Restore_Click(object sender, RoutedEventArgs e) { Choice = RecoveryChoice.Restore; Close(); }
        private void Original_Click(object sender, RoutedEventArgs e) { Choice = RecoveryChoice.Original; Close(); }
        private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
    }
}
