/*
 * Handles the input panel's buttons, which rename the selected input's id through the room
 * director or clear its device channel assignment. Both do nothing when no input is selected.
 */
using System.Windows;
using System.Windows.Controls;
using Calvavio.ErcDesigner.DataModels;

namespace Calvavio.ErcDesigner.UserControls.PropertiesViews
{
  public partial class InputPropertiesView : UserControl
  {
    private ObjectModel SelectedInput => RoomDirector.Instance.InputViewModel.SelectedItem;

    public InputPropertiesView()
    {
      InitializeComponent();
    }

    private void RenameObjectIdButton_Click(object sender, RoutedEventArgs e)
    {
      if (SelectedInput != null)
      {
        RoomDirector.Instance.RenameObject(SelectedInput);
      }
    }

    private void ClearAssignmentButton_Click(object sender, RoutedEventArgs e)
    {
      // Also does nothing when the input has no channel.
      SelectedInput?.DeviceChannel?.ClearObjectAssignment();
    }
  }
}
