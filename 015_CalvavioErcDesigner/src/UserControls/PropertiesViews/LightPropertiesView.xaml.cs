/*
 * Handles the light panel's buttons and color swatches. Each forwards to the light selected in the
 * room director and does nothing if there is none or it is not a LightModel. The DMX channel
 * editor works through a view model in a modal dialog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.EditorDialogs;
using Calvavio.ErcDesigner.ViewModels;

namespace Calvavio.ErcDesigner.UserControls.PropertiesViews
{
  public partial class LightPropertiesView : UserControl
  {
    private LightModel SelectedLight => RoomDirector.Instance.LightViewModel.SelectedItem as LightModel;

    public LightPropertiesView()
    {
      InitializeComponent();
    }

    private void RenameObjectIdButton_Click(object sender, RoutedEventArgs e)
    {
      if (SelectedLight != null)
      {
        RoomDirector.Instance.RenameObject(SelectedLight);
      }
    }

    private void ClearAssignmentButton_Click(object sender, RoutedEventArgs e)
    {
      SelectedLight?.DeviceChannel?.ClearObjectAssignment();
    }

    private void EditDmxChannelsButton_Click(object sender, RoutedEventArgs e)
    {
      // Channel editing applies only to DMX groups, so other lights ignore the click.
      if (SelectedLight is not DmxGroupModel group)
      {
        return;
      }

      var viewModel = new DmxGroupChannelsViewModel(group.LightType, group.MemberChannels);
      var dialog = new DmxGroupChannelsDialog(viewModel)
      {
        Owner = Application.Current.MainWindow
      };

      // The group is updated from the view model only when ShowDialog returns true. A false or
      // null result skips the write.
      if (dialog.ShowDialog() == true)
      {
        group.SetMemberChannels(viewModel.MemberChannels);
      }
    }

    private void SetStartValueButton_Click(object sender, RoutedEventArgs e)
    {
      SelectedLight?.SetStartValue();
    }

    private void ClearStartValueButton_Click(object sender, RoutedEventArgs e)
    {
      SelectedLight?.ClearStartValue();
    }

    private void SetResetValueButton_Click(object sender, RoutedEventArgs e)
    {
      SelectedLight?.SetResetValue();
    }

    private void ClearResetValueButton_Click(object sender, RoutedEventArgs e)
    {
      SelectedLight?.ClearResetValue();
    }

    /// <summary>
    /// Clicking the reset or start color calls the matching Use method on the selected light.
    /// </summary>
    private void ResetColor_MouseDown(object sender, MouseButtonEventArgs e)
    {
      SelectedLight?.UseResetValue();
    }

    private void StartColor_MouseDown(object sender, MouseButtonEventArgs e)
    {
      SelectedLight?.UseStartValue();
    }
  }
}
