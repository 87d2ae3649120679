/*
 * Collects log-upload details through the bound model. Upload closes with DialogResult true only
 * when TicketNumber has text; otherwise it shows a prompt and keeps the dialog open. Cancel closes
 * without setting a result.
 */
using System.Windows;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcDesigner.ViewModels;
using Telerik.Windows.Controls;

namespace Calvavio.ErcDesigner.EditorDialogs;

public partial class LogFileDialog
{
    private readonly LogFileViewModel _model;

    public LogFileDialog(LogFileViewModel model)
    {
        _model = model;
        InitializeComponent();
        DataContext = _model;
    }

    private void UploadButton_Click(object sender, RoutedEventArgs e)
    {
        // A value of only spaces counts as missing.
        if (string.IsNullOrWhiteSpace(_model.TicketNumber))
        {
            _ = RadMessageBox.Show("Please enter a ticket number or another reference here to help the support team locate your log files.",
                MessageBoxButton.OK,
                false);
            return;
        }

        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
