/*
 * Edits the address in the given view model through a bound text box and closes with a true result
 * on OK.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Calvavio.ErcDesigner.ViewModels;

namespace Calvavio.ErcDesigner.EditorDialogs
{
	/// <summary>
	/// Interaction logic for ChangeAddressDialog.xaml
	/// </summary>
	public partial class ChangeAddressDialog
	{
		private AddressViewModel _model;

		public ChangeAddressDialog(AddressViewModel model)
		{
			_model = model;

            InitializeComponent();

			DataContext = _model;
		}

		private void OkButton_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
			Close();
		}

		private void AddressTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			// Rejects typed text unless its last character is a digit, so letters and symbols
			// never reach the bound address.
			if (!Char.IsDigit(e.Text, e.Text.Length - 1))
			{
				e.Handled = true;
			}
		}
	}
}
