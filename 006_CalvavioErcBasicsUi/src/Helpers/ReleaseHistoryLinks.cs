/*
 * Shows update notices in a modal dialog and opens the release-notes page for an application type
 * in the default browser.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcBasicsUi.Dialogs;
using Serilog;

namespace Calvavio.ErcBasicsUi.Helpers
{
    public static class ReleaseHistoryLinks
    {
        private const string BaseUrl = "https://vendor-site.example/release-notes/";

        public static void ShowUpdate(string message, ApplicationType application)
        {
            if (string.IsNullOrWhiteSpace(message)) return;
            // Dispatcher.Invoke runs the dialog on the UI thread and blocks the caller until the
            // modal dialog closes.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Window dialogOwner = Application.Current.MainWindow;
                var dialog = new UpdateNotificationDialog(message, application);
                // The main window owns the dialog only when it exists and is visible; otherwise
                // the dialog centers on screen.
                if (dialogOwner?.IsVisible == true)
                    dialog.Owner = dialogOwner;
                else
                    dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                dialog.ShowDialog();
            });
        }

        public static string GetAddress(ApplicationType application)
        {
            // MediaBoxWin and MediaBoxPi share one page; any other type yields the base address
            // alone.
            string part = application switch
            {
                ApplicationType.Designer => "designer/",
                ApplicationType.Server => "server/",
                ApplicationType.GameHost => "gamehost/",
                ApplicationType.AudioBox => "audiobox/",
                ApplicationType.MediaBoxWin or ApplicationType.MediaBoxPi => "mediabox/",
                _ => string.Empty
            };
            return BaseUrl + part;
        }

        public static void Open(ApplicationType application)
        {
            string address = GetAddress(application);
            try
            {
                // Shell execute hands the address to the system's default handler; the returned
                // process object, which may be null, is disposed at once.
                using var _ = Process.Start(new ProcessStartInfo(address) { UseShellExecute = true });
            }
            catch (Win32Exception ex)
            {
                Log.Warning(ex, "Could not open the Calvavio release history");
                // When the shell cannot start a handler, the address is logged and shown so the
                // user can open it by hand.
                MessageBox.Show("Open this address in your browser:\n" + address, "Release notes");
            }
        }
    }
}
