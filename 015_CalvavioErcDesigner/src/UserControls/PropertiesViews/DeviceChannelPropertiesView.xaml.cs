/*
 * Handles the device channel properties panel. The selected channel comes through the selected
 * device in RoomDirector's device view model. The handlers assign or clear the channel's object,
 * refresh its filter, open the new-object dialog and load the audio input choices.
 */
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Services;
using System.Windows;
using System.Windows.Controls;

namespace Calvavio.ErcDesigner.UserControls.PropertiesViews;
/// <summary>
/// Interaction logic for DeviceChannelPropertiesView.xaml
/// </summary>
public partial class DeviceChannelPropertiesView : UserControl
{
  public DeviceChannelPropertiesView()
  {
    InitializeComponent();
  }

  private DeviceModel? SelectedDevice => RoomDirector.Instance.DeviceViewModel.SelectedItem as DeviceModel;
  private DeviceChannelModel? SelectedChannel => SelectedDevice?.SelectedChannel;

  private void AssignedObject_Committed(object sender, ObjectChoiceCommittedEventArgs e)
  {
    // The pick is applied only if it came from the channel that is still selected and resource
    // editing is on. Otherwise nothing is assigned.
    if (e.Context is DeviceChannelModel changedChannel
      && ReferenceEquals(changedChannel, SelectedChannel)
      && RoomDirector.Instance.ResourceEditEnabled)
      changedChannel.MakeObjectAssignment(e.Item);
    ((ObjectPickerDropDown)sender).GetBindingExpression(ObjectPickerDropDown.SelectedIdProperty)?.UpdateTarget();
  }

  private void ClearAssignmentButton_Click(object sender, RoutedEventArgs e)
  {
    SelectedChannel?.ClearObjectAssignment();
  }

  private void ShowUnassignedOnlyCheckBox_Click(object sender, RoutedEventArgs e)
  {
    SelectedChannel?.RefreshFilter();
  }

  private void NewObjectForChannelButton_Click(object sender, RoutedEventArgs e)
  {
    if (SelectedChannel is { } channel)
      ObjectManagement.ShowNew(this, null, null, null, channel, false);
  }

  /// <summary>
  /// The audio input list is filled when the drop-down opens, so it needs both a selected device
  /// and a selected channel.
  /// </summary>
  private async void AudioInputDevice_DropDownOpened(object sender, EventArgs e)
    {
        if (SelectedDevice != null && SelectedChannel != null)
            await SelectedChannel.FillAudioInputDevices(SelectedDevice);
	}
}
