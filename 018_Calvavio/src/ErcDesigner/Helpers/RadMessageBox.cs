/*
 * Shows a standard WPF message box with a caption chosen from the button set, owned by the main
 * window when there is one.
 */
using System.Windows;
using System.Windows.Controls;

namespace Calvavio.ErcDesigner.Helpers
{
    // WPF equivalent of the RadMessageBox.Show calls that expect a returned MessageBoxResult.
    internal static class RadMessageBox
    {
        public static MessageBoxResult Show(string message, MessageBoxButton button)
        {
            // Runs through the dispatcher, so it can be called from any thread and returns the
            // user's choice.
            return Application.Current.Dispatcher.Invoke(() =>
            {
                var owner = Application.Current.MainWindow;

                string caption = button == MessageBoxButton.OK ? "Note" : "Confirm";

                if (owner != null)
                {
                    return MessageBox.Show(owner, message, caption, button, MessageBoxImage.None);
                }

                return MessageBox.Show(message, caption, button, MessageBoxImage.None);
            });
        }
    }
}
