/*
 * Code-behind for the text input properties panel. The rename and clear-assignment buttons act on
 * the item selected in the RoomDirector's TextInputViewModel, and both do nothing when nothing is
 * selected.
 */
using System.Windows;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.ViewModels;

namespace Calvavio.ErcDesigner.UserControls.PropertiesViews;

/// <summary>
/// Interaction logic for TextInputPropertiesView.xaml
/// </summary>
public partial class TextInputPropertiesView
{
    public TextInputPropertiesView()
    {
        this.InitializeComponent();
    }

    private ObjectModel? SelectedItem => RoomDirector.Instance.TextInputViewModel.SelectedItem;

    private void RenameObjectIdButton_Click(object sender, RoutedEventArgs e)
    {
        if (this.SelectedItem != null)
        {
            RoomDirector.Instance.RenameObject(this.SelectedItem);
        }
    }

    private void ClearAssignmentButton_Click(object sender, RoutedEventArgs e)
    {
        // Clearing is also skipped when the item has no device channel.
        this.SelectedItem?.DeviceChannel?.ClearObjectAssignment();
    }
}
