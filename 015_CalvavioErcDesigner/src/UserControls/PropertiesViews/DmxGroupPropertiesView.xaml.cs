/*
 * Handles the DMX group properties panel for the group selected in RoomDirector's
 * DmxGroupViewModel. The rename and channel-edit buttons open modal dialogs owned by the main
 * window, which work on a separate view model. Their result is written back to the group only when
 * the dialog returns true. The start-value and reset-value handlers pass straight through to the
 * group and do nothing when no group is selected.
 */
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.EditorDialogs;
using Calvavio.ErcDesigner.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Calvavio.ErcDesigner.UserControls.PropertiesViews;
/// <summary>
/// Interaction logic for DmxGroupPropertiesView.xaml
/// </summary>
public partial class DmxGroupPropertiesView : UserControl
{
  public DmxGroupPropertiesView()
  {
    InitializeComponent();
  }

  private DmxGroupModel? SelectedGroup => RoomDirector.Instance.DmxGroupViewModel.SelectedItem;

  private void RenameButton_Click(object sender, RoutedEventArgs e)
  {
    var group = SelectedGroup;
    if (group is null) return;
    // Both fields start from the current Id, so the dialog can compare the edited ObjectId with
    // the id it began with.
    var viewModel = new ObjectIdViewModel { ObjectId = group.Id, OriginalObjectId = group.Id };
    var dialog = new RenameDmxGroupDialog(viewModel, group)
    {
      Owner = Application.Current.MainWindow
    };
    // ShowDialog returns null or false on cancel, so only an explicit true renames the group.
    if (dialog.ShowDialog() == true)
      RoomDirector.Instance.DmxGroupViewModel.Rename(group, viewModel.ObjectId);
  }
  
  private void EditAssignedChannelsButton_Click(object sender, RoutedEventArgs e)
  {
    var group = SelectedGroup;
    if (group is null) return;
    // The dialog edits a view model seeded from the group's light type and current member
    // channels, not the group itself.
    var viewModel = new DmxGroupChannelsViewModel(group.LightType, group.MemberChannels);
    var dialog = new DmxGroupChannelsDialog(viewModel)
    {
      Owner = Application.Current.MainWindow
    };
    // Cancelling leaves the group's members exactly as they were.
    if (dialog.ShowDialog() == true)
      group.SetMemberChannels(viewModel.MemberChannels);
  }

  private void SetStartValueButton_Click(object sender, RoutedEventArgs e) => SelectedGroup?.SetStartValue();

  private void ClearStartValueButton_Click(object sender, RoutedEventArgs e) => SelectedGroup?.ClearStartValue();

  private void SetResetValueButton_Click(object sender, RoutedEventArgs e) => SelectedGroup?.SetResetValue();

  private void ClearResetValueButton_Click(object sender, RoutedEventArgs e) => SelectedGroup?.ClearResetValue();

  private void ResetColor_MouseDown(object sender, MouseButtonEventArgs e) => SelectedGroup?.UseResetValue();

  private void StartColor_MouseDown(object sender, MouseButtonEventArgs e) => SelectedGroup?.UseStartValue();
}
