/*
 * Code-behind for the output properties panel: its buttons act on the OutputModel currently
 * selected in RoomDirector's output view model, renaming it through RoomDirector, clearing its
 * device channel assignment, or sending a test command.
 */
using Calvavio.ErcDesigner.DataModels;
using System.Windows;
using System.Windows.Controls;

namespace Calvavio.ErcDesigner.UserControls.PropertiesViews
{
	public partial class OutputPropertiesView : UserControl
	{
		public OutputPropertiesView()
		{
			InitializeComponent();
		}

		#region Properties

		/// <summary>
		/// This is null when nothing is selected or the selection is not an OutputModel, which
		/// turns every handler into a no-op.
		/// </summary>
		private OutputModel? SelectedOutput =>
			RoomDirector.Instance.OutputViewModel.SelectedItem as OutputModel;

		#endregion

		#region Event Handlers

		private void RenameObjectIdButton_Click(object sender, RoutedEventArgs? e)
		{
			if (SelectedOutput != null)
			{
				RoomDirector.Instance.RenameObject(SelectedOutput);
			}
		}

		private void ClearAssignmentButton_Click(object sender, RoutedEventArgs? e)
		{
			SelectedOutput?.DeviceChannel?.ClearObjectAssignment();
		}

		private void SetValueButton_Click(object sender, RoutedEventArgs? e)
		{
			SelectedOutput?.SendTestCommandAsync();
		}

		#endregion
	}
}
