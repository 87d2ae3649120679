/*
 * Handles the rename and clear-assignment buttons for the reader currently selected in the RFID
 * view model.
 */
using System.Windows;
using System.Windows.Controls;

namespace Calvavio.ErcDesigner.UserControls.PropertiesViews;

/// <summary>
/// Interaction logic for RfidPropertiesView.xaml
/// </summary>
public partial class RfidPropertiesView : UserControl
{
    public RfidPropertiesView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// This is read from the view model on every access, so each click acts on the current
    /// selection.
    /// </summary>
    private DataModels.ObjectModel? SelectedReader => RoomDirector.Instance.RfidViewModel.SelectedItem;

    private void RenameObjectIdButton_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedReader != null)
        {
            RoomDirector.Instance.RenameObject(SelectedReader);
        }
    }
    private void ClearAssignmentButton_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens when there is no selection or the selection has no device channel.
        SelectedReader?.DeviceChannel?.ClearObjectAssignment();
    }

}
