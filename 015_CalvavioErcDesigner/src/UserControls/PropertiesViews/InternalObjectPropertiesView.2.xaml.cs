/*
 * Code-behind for the internal object properties panel: its buttons act on the internal object
 * currently selected in RoomDirector's view model, renaming it through RoomDirector or awaiting a
 * test command send on it.
 */
using Calvavio.ErcDesigner.DataModels;
using System.Windows;
using System.Windows.Controls;

namespace Calvavio.ErcDesigner.UserControls.PropertiesViews
{
	public partial class InternalObjectPropertiesView : UserControl
	{
		public InternalObjectPropertiesView()
		{
			InitializeComponent();
		}

		#region Properties

		/// <summary>
		/// This is null if nothing is selected or the selection is not an InternalObjectModel, so
		/// both handlers then do nothing.
		/// </summary>
		private InternalObjectModel? SelectedItem =>
			RoomDirector.Instance.InternalObjectViewModel.SelectedItem as InternalObjectModel;

		#endregion

		#region Event Handlers

		private void RenameObjectIdButton_Click(object sender, RoutedEventArgs? e)
		{
			if (SelectedItem != null)
			{
				RoomDirector.Instance.RenameObject(SelectedItem);
			}
		}

		private async void SetValueButton_Click(object sender, RoutedEventArgs? e)
		{
			if (SelectedItem != null)
			{
				await SelectedItem.SendTestCommandAsync();
			}
		}

		#endregion
	}
}
