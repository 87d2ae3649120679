/*
 * Code-behind for the output properties panel. Each button acts on the output currently selected
 * in the RoomDirector's output view model, and does nothing when that selection is not an
 * OutputModel.
 */
using System.Windows;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.EditorDialogs;
using Calvavio.ErcDesigner.ViewModels;

namespace Calvavio.ErcDesigner.UserControls.PropertiesViews;

/// <summary>
/// Interaction logic for OutputPropertiesView.xaml
/// </summary>
public partial class OutputPropertiesView
{
    public OutputPropertiesView()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// This is read again on every access, so each handler sees the current selection. The as cast
    /// gives null for a selection of any other type.
    /// </summary>
    private OutputModel? SelectedOutput => RoomDirector.Instance.OutputViewModel.SelectedItem as OutputModel;

    private void RenameObjectIdButton_Click(object sender, RoutedEventArgs e)
    {
        if (this.SelectedOutput != null)
        {
            RoomDirector.Instance.RenameObject(this.SelectedOutput);
        }
    }

    private void ClearAssignmentButton_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens when no output is selected or the output has no device channel.
        this.SelectedOutput?.DeviceChannel?.ClearObjectAssignment();
    }

    private void SetValueButton_Click(object sender, RoutedEventArgs e)
    {
        this.SelectedOutput?.SendTestCommandAsync();
    }
}
