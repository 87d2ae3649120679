/*
 * Code-behind for the quick control properties panel, editing the Conditions collection of the
 * quick control selected in RoomDirector's view model. New and edit both open an
 * EditConditionDialog over a view model that wraps the condition and this view's picker state.
 * Delete removes the condition selected in conditionsListBox.
 */
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.EditorDialogs;
using Calvavio.ErcDesigner.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Calvavio.ErcDesigner.UserControls.PropertiesViews
{
	/// <summary>
	/// Properties View für eine Quick-Control. Bearbeitet die Liste ihrer Bedingungen.
	/// </summary>
	public partial class QuickControlPropertiesView : UserControl
	{
		/// <summary>
		/// One instance exists per view and is passed to every condition dialog opened here, so new
		/// and edit dialogs share it.
		/// </summary>
		private readonly ObjectPickerState _conditionPickerState = new();

		public QuickControlPropertiesView()
		{
			InitializeComponent();
		}

		#region Properties

		private QuickControlModel? SelectedQuickControl =>
			RoomDirector.Instance.QuickControlViewModel.SelectedItem;

		#endregion

		#region Event Handlers

		private void NewConditionButton_Click(object sender, RoutedEventArgs? e)
		{
			var condition = new ConditionModel();
			var dialog = new EditConditionDialog(new EditConditionViewModel(condition, _conditionPickerState))
			{
				Owner = Application.Current.MainWindow
			};
			// A cancelled dialog discards the new condition, since it has not yet been added to
			// the collection.
			if (dialog.ShowDialog() == true)
			{
				SelectedQuickControl?.Conditions.Add(condition);
				conditionsListBox.SelectedItem = condition;
			}
		}

		private void EditConditionButton_Click(object sender, RoutedEventArgs? e)
		{
			if (conditionsListBox.SelectedItem is not ConditionModel condition)
			{
				return;
			}

			// The condition already in the collection is handed over, so nothing is added again
			// afterwards.
			var dialog = new EditConditionDialog(new EditConditionViewModel(condition, _conditionPickerState))
			{
				Owner = Application.Current.MainWindow
			};
			dialog.ShowDialog();
		}

		private void DeleteConditionButton_Click(object sender, RoutedEventArgs? e)
		{
			if (conditionsListBox.SelectedItem is not ConditionModel condition)
			{
				return;
			}

			SelectedQuickControl?.Conditions.Remove(condition);
			conditionsListBox.SelectedItem = null;
		}

		#endregion
	}
}
