/*
 * Handles the rename and clear-assignment buttons for the object selected in the text-input view
 * model.
 */
using System.Windows;
using System.Windows.Controls;

namespace Calvavio.ErcDesigner.UserControls.PropertiesViews;

/// <summary>
/// Interaction logic for TextInputPropertiesView.xaml
/// </summary>
public partial class TextInputPropertiesView : UserControl
{
    public TextInputPropertiesView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// This is re-read on each access and is null when nothing is selected, and then both handlers
    /// do nothing.
    /// </summary>
    private DataModels.ObjectModel? SelectedItem => RoomDirector.Instance.TextInputViewModel.SelectedItem;

    private void RenameObjectIdButton_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedItem != null)
        {
            RoomDirector.Instance.RenameObject(SelectedItem);
        }
    }
    private void ClearAssignmentButton_Click(object sender, RoutedEventArgs e)
    {
        // It is also skipped when the selected object has no device channel.
        SelectedItem?.DeviceChannel?.ClearObjectAssignment();
    }

}
