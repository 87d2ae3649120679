/*
 * Asks the user to confirm issuing an emergency license and returns the choice as a Task<bool>.
 */
using System.Threading.Tasks;
using System.Windows;

namespace Calvavio.ErcDesigner.EditorDialogs;

public partial class EmergencyLicenseDialog : Window
{
    public EmergencyLicenseDialog()
    {
        InitializeComponent();
    }

    public Task<bool> ConfirmAsync()
    {
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // ShowDialog blocks until the window closes, so the task is already complete when
        // returned. It is true only after Issue_Click; closing any other way yields false.
        Closed += (_, _) => completion.TrySetResult(DialogResult == true);
        ShowDialog();
        return completion.Task;
    }

    void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    void Issue_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
