/*
 * Shows Telerik alert and confirm dialogs in place of the standard message box and returns a
 * MessageBoxResult. Each call runs on the application dispatcher and waits for it to finish. The
 * message is wrapped in a fixed-width text block, optionally inside a scroll viewer. OK, OKCancel
 * and YesNo go to RadWindow; any other button set uses the standard WPF message box.
 */
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace Calvavio.ErcDesigner.Helpers;

internal static class RadMessageBox
{
    public static MessageBoxResult Show(string message, MessageBoxButton button = MessageBoxButton.OK,
        bool scrollable = false)
    {
        MessageBoxResult messageBoxResult = MessageBoxResult.None;
        // Invoke blocks the caller until the lambda finishes, so messageBoxResult is set before it
        // is returned.
        Application.Current.Dispatcher.Invoke(() =>
        {
            var text = new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
                MinHeight = 100,
                Width = 420
            };
            FrameworkElement content = text;
            if (scrollable)
            {
                // The viewer is capped at 60 percent of the work area height, for example 624
                // pixels on a 1040-pixel work area; horizontal scrolling is off, so the text still
                // wraps at 420.
                content = new ScrollViewer
                {
                    Content = text,
                    MaxHeight = SystemParameters.WorkArea.Height * 0.6,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
                };
            }
            if (button == MessageBoxButton.OK)
            {
                RadWindow.Alert(new DialogParameters
                {
                    Owner = Application.Current.MainWindow,
                    DialogStartupLocation = WindowStartupLocation.CenterOwner,
                    Content = content,
                    Header = "Note"
                });
                // An alert has only one answer, so OK is reported however it was closed.
                messageBoxResult = MessageBoxResult.OK;
            }
            else if (button == MessageBoxButton.OKCancel)
            {
                bool result = false;
                // The Closed callback stores the dialog's answer in the local, and a null
                // DialogResult counts as false, which maps to Cancel.
                RadWindow.Confirm(new DialogParameters
                {
                    Owner = Application.Current.MainWindow,
                    DialogStartupLocation = WindowStartupLocation.CenterOwner,
                    Content = content,
                    Closed = (object sender, WindowClosedEventArgs args) =>
                    {
                        result = args.DialogResult.GetValueOrDefault();
                    }
                });
                messageBoxResult = result ? MessageBoxResult.OK : MessageBoxResult.Cancel;
            }
            else if (button == MessageBoxButton.YesNo)
            {
                bool result = false;
                // Works like the OK/Cancel case with relabelled buttons: OK maps to Yes, and
                // cancelling or closing maps to No.
                RadWindow.Confirm(new DialogParameters
                {
                    Owner = Application.Current.MainWindow,
                    DialogStartupLocation = WindowStartupLocation.CenterOwner,
                    OkButtonContent = "Yes",
                    CancelButtonContent = "No",
                    Content = content,
                    Closed = (object sender, WindowClosedEventArgs args) =>
                    {
                        result = args.DialogResult.GetValueOrDefault();
                    }
                });
                messageBoxResult = result ? MessageBoxResult.Yes : MessageBoxResult.No;
            }
            else
            {
                // This branch shows the raw message under a 'Confirm' caption and ignores the
                // scrollable flag.
                messageBoxResult = MessageBox.Show(message, "Confirm", button);
            }
        });
        return messageBoxResult;
    }
}
