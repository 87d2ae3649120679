/*
 * Code-behind for the RFID reader properties panel. The rename and clear-assignment buttons act on
 * the item selected in the RoomDirector's RFID view model, and both do nothing when nothing is
 * selected.
 */
using System.Windows;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.ViewModels;

namespace Calvavio.ErcDesigner.UserControls.PropertiesViews;

/// <summary>
/// Interaction logic for RfidPropertiesView.xaml
/// </summary>
public partial class RfidPropertiesView
{
    public RfidPropertiesView()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// This is read again on each access, so it always reflects the current selection.
    /// </summary>
    private ObjectModel? SelectedReader => RoomDirector.Instance.RfidViewModel.SelectedItem;

    private void RenameObjectIdButton_Click(object sender, RoutedEventArgs e)
    {
        if (this.SelectedReader != null)
        {
            RoomDirector.Instance.RenameObject(this.SelectedReader);
        }
    }

    private void ClearAssignmentButton_Click(object sender, RoutedEventArgs e)
    {
        // Clearing is also skipped when the reader has no device channel.
        this.SelectedReader?.DeviceChannel?.ClearObjectAssignment();
    }
}
