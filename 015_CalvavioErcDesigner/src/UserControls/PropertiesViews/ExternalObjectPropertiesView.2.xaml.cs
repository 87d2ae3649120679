/*
 * Code-behind for the external object properties panel. Its buttons act on the item currently
 * selected in RoomDirector's external object view model. Each handler does nothing when that
 * selection is null. Otherwise it renames the item through RoomDirector, clears its channel
 * assignment, or awaits a start or stop send.
 */
using Calvavio.ErcDesigner.DataModels;
using System.Windows;
using System.Windows.Controls;

namespace Calvavio.ErcDesigner.UserControls.PropertiesViews
{
	public partial class ExternalObjectPropertiesView : UserControl
	{
		public ExternalObjectPropertiesView()
		{
			InitializeComponent();
		}

		#region Properties

		/// <summary>
		/// This is read anew on each access, and it is null when nothing is selected or the
		/// selection is not an ExternalObjectModel.
		/// </summary>
		private ExternalObjectModel? SelectedItem =>
			RoomDirector.Instance.ExternalObjectViewModel.SelectedItem as ExternalObjectModel;

		#endregion

		#region Event Handlers

		private void RenameObjectIdButton_Click(object sender, RoutedEventArgs? e)
		{
			if (SelectedItem != null)
			{
				RoomDirector.Instance.RenameObject(SelectedItem);
			}
		}

		private void ClearAssignmentButton_Click(object sender, RoutedEventArgs? e)
		{
			SelectedItem?.DeviceChannel?.ClearObjectAssignment();
		}

		private async void StartButton_Click(object sender, RoutedEventArgs? e)
		{
			if (SelectedItem != null)
			{
				await SelectedItem.SendStartAsync();
			}
		}

		private async void StopButton_Click(object sender, RoutedEventArgs? e)
		{
			if (SelectedItem != null)
			{
				await SelectedItem.SendStopAsync();
			}
		}

		#endregion
	}
}
