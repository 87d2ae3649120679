/*
 * Gives button actions for the control object that is selected at the moment. Each handler reads
 * the selection again from the shared RoomDirector view model, so it acts on whatever is selected
 * when it is clicked.
 */
using Calvavio.ErcDesigner.DataModels;
using System.Windows;
using System.Windows.Controls;

namespace Calvavio.ErcDesigner.UserControls.PropertiesViews;
/// <summary>
/// Interaction logic for ControlObjectPropertiesView.xaml
/// </summary>
public partial class ControlObjectPropertiesView : UserControl
{
  public ControlObjectPropertiesView()
  {
    InitializeComponent();
  }

  private ObjectModel? SelectedItem => RoomDirector.Instance.ControlObjectViewModel.SelectedItem;

  private void RenameObjectIdButton_Click(object sender, RoutedEventArgs e)
  {
    if (SelectedItem is not null) RoomDirector.Instance.RenameObject(SelectedItem);
  }
  
  private void ClearAssignmentButton_Click(object sender, RoutedEventArgs e)
  {
    // Both null-conditionals make this a no-op when nothing is selected or the object has no
    // device channel.
    SelectedItem?.DeviceChannel?.ClearObjectAssignment();
  }
}
