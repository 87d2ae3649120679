/*
 * Edits a condition through EditConditionViewModel and keeps three radio buttons in line with the
 * model's IntValue and SelectedOperator pair. The buttons are refreshed at construction and
 * whenever SelectedObject changes, and the Active and Inactive buttons write the matching pair
 * back. OK applies UpdateCurrentValues only after ValidateFields succeeds.
 */
using System.Windows;
using System.Windows.Controls;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcDesigner.ViewModels;
using Telerik.Windows.Controls;

namespace Calvavio.ErcDesigner.EditorDialogs
{
	/// <summary>
	/// Interaction logic for EditConditionDialog.xaml
	/// </summary>
	public partial class EditConditionDialog : RadWindow
	{
		#region Properties
		internal EditConditionViewModel Model => _model;
		#endregion


		private readonly EditConditionViewModel _model;

		internal EditConditionDialog(EditConditionViewModel model)
		{
			_model = model;
			InitializeComponent();
			DataContext = _model;

			_model.PropertyChanged += (_, e) =>
			{
				if (e.PropertyName == nameof(EditConditionViewModel.SelectedObject))
				{
					UpdateInputRadioButtons();
				}
			};
			UpdateInputRadioButtons();
		}

		private void UpdateInputRadioButtons()
		{
			// Value 0 with operator 0 means inactive, and value 0 with operator 1 means active.
			// Any other pair, such as value 5 with operator 1, selects the value option.
			if (_model.IntValue == 0 && _model.SelectedOperator == 0)
			{
				isInactive.IsChecked = true;
			}
			else if (_model.IntValue == 0 && _model.SelectedOperator == 1)
			{
				isActive.IsChecked = true;
			}
			else
			{
				isValue.IsChecked = true;
			}
		}

		private void ClearRfidButton_Click(object sender, RoutedEventArgs e)
		{
			_model.SelectedToken = null;
		}

		private void BtnOk_Click(object sender, RoutedEventArgs e)
		{
			// A failed validation leaves the dialog open.
			if (_model.ValidateFields())
			{
				_model.UpdateCurrentValues();
				DialogResult = true;
				Close();
			}
		}

		private void BtnCancel_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void BtnIsActive_Click(object sender, RoutedEventArgs e)
		{
			_model.SelectedOperator = 1;
			_model.IntValue = 0;
		}

		private void BtnIsInactive_Click(object sender, RoutedEventArgs e)
		{
			_model.SelectedOperator = 0;
			_model.IntValue = 0;
		}
	}
}
