/*
 * Code-behind for the light properties panel, whose handlers all act on the LightModel currently
 * selected in RoomDirector's light view model and do nothing when there is none. Most forward
 * straight to the light's start and reset value methods or to its channel assignment. The DMX
 * channel editor hands the group's light type and member channels to a dialog view model and
 * writes the dialog's channels back only when the dialog is confirmed.
 */
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Calvavio.ErcDesigner.UserControls.PropertiesViews
{
	public partial class LightPropertiesView : UserControl
	{
		public LightPropertiesView()
		{
			InitializeComponent();
		}

		#region Properties

		private LightModel? SelectedLight =>
			RoomDirector.Instance.LightViewModel.SelectedItem as LightModel;

		#endregion

		#region Event Handlers

		private void RenameObjectIdButton_Click(object sender, RoutedEventArgs? e)
		{
			if (SelectedLight != null)
			{
				RoomDirector.Instance.RenameObject(SelectedLight);
			}
		}

		private void EditDmxChannelsButton_Click(object sender, RoutedEventArgs? e)
		{
			// Only DMX groups have member channels to edit, so any other light, or no selection,
			// ends here.
			if (SelectedLight is not DmxGroupModel group)
			{
				return;
			}

			var vm = new DmxGroupChannelsViewModel(group.LightType, group.MemberChannels);
			var dialog = new EditorDialogs.DmxGroupChannelsDialog(vm)
			{
				Owner = Application.Current.MainWindow
			};

			// ShowDialog returns a nullable bool, and anything but true leaves the group's
			// channels as they were.
			if (dialog.ShowDialog() == true)
			{
				group.SetMemberChannels(vm.MemberChannels);
			}
		}

		private void ClearAssignmentButton_Click(object sender, RoutedEventArgs? e)
		{
			SelectedLight?.DeviceChannel?.ClearObjectAssignment();
		}

		private void SetStartValueButton_Click(object sender, RoutedEventArgs? e)
		{
			SelectedLight?.SetStartValue();
		}

		private void ClearStartValueButton_Click(object sender, RoutedEventArgs? e)
		{
			SelectedLight?.ClearStartValue();
		}

		private void SetResetValueButton_Click(object sender, RoutedEventArgs? e)
		{
			SelectedLight?.SetResetValue();
		}

		private void ClearResetValueButton_Click(object sender, RoutedEventArgs? e)
		{
			SelectedLight?.ClearResetValue();
		}

		private void ResetColor_MouseDown(object sender, MouseButtonEventArgs? e)
		{
			SelectedLight?.UseResetValue();
		}

		private void StartColor_MouseDown(object sender, MouseButtonEventArgs? e)
		{
			SelectedLight?.UseStartValue();
		}

		#endregion
	}
}
