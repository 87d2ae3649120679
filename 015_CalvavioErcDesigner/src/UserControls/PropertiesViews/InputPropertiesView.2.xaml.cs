/*
 * Code-behind for the input properties panel: both buttons act on the item currently selected in
 * RoomDirector's input view model, renaming it through RoomDirector or clearing its device channel
 * assignment.
 */
using Calvavio.ErcDesigner.DataModels;
using System.Windows;
using System.Windows.Controls;

namespace Calvavio.ErcDesigner.UserControls.PropertiesViews
{
	public partial class InputPropertiesView : UserControl
	{
		public InputPropertiesView()
		{
			InitializeComponent();
		}

		#region Properties

		private ObjectModel? SelectedInput =>
			RoomDirector.Instance.InputViewModel.SelectedItem;

		#endregion

		#region Event Handlers

		private void RenameObjectIdButton_Click(object sender, RoutedEventArgs? e)
		{
			if (SelectedInput != null)
			{
				RoomDirector.Instance.RenameObject(SelectedInput);
			}
		}

		private void ClearAssignmentButton_Click(object sender, RoutedEventArgs? e)
		{
			// The null-conditional chain makes this a no-op when nothing is selected or the input
			// has no device channel.
			SelectedInput?.DeviceChannel?.ClearObjectAssignment();
		}

		#endregion
	}
}
