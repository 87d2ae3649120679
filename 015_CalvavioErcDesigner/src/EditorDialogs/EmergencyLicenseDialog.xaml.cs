/*
 * Shows a modal confirmation and exposes the choice as a Task. The Issue button maps to true and
 * Cancel to false.
 */
using System.Windows;

namespace Calvavio.ErcDesigner.EditorDialogs
{
    public partial class EmergencyLicenseDialog : Window
    {
        public EmergencyLicenseDialog ()
        {
            InitializeComponent();
        }

        public Task<bool> ConfirmAsync ()
        {
            // RunContinuationsAsynchronously keeps awaiting code from running inside the Closed
            // handler.
            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The handler is attached before ShowDialog, so the result is captured. A null
            // DialogResult counts as false.
            Closed += (_, _) => completion.TrySetResult(DialogResult == true);
            ShowDialog();
            return completion.Task;
        }

        private void Cancel_Click (object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Issue_Click (object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
