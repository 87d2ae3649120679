/*
 * Edits an address through the view model bound as data context and closes with a true result on
 * OK. Keystrokes in the address box are filtered so that only digits get typed.
 */
namespace Calvavio.ErcDesigner.EditorDialogs
{
	using System.Windows;
	using System.Windows.Input;

	using Helpers;
	using Helpers.MvvmFramework;

	using Calvavio.ErcDesigner.DataModels;
	using Calvavio.ErcDesigner.ViewModels;

	using Telerik.Windows.Controls;


	/// <summary>
	///  Interaction logic for ChangeAddressDialog.xaml.
	/// </summary>
	public partial class ChangeAddressDialog : RadWindow
	{
		private AddressViewModel _model;

		public ChangeAddressDialog(AddressViewModel model)
		{
			this._model = model;

			this.InitializeComponent();
			this.DataContext = this._model;
		}

		private void OkButton_Click(object sender, RoutedEventArgs e)
		{
			string error = null;
			int address = this._model.Address;
			int originalAddress = this._model.OriginalAddress;

			if (!string.IsNullOrEmpty(error))
			{
				RadMessageBox.Show(error, MessageBoxButton.OK, false);
				return;
			}

			this.DialogResult = true;
			this.Close();
		}

		private void AddressTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			// Only the last character of the composed text is tested, and marking the event
			// handled stops the text box from receiving it; for example "7" is typed and "x" is
			// dropped.
			if (!char.IsDigit(e.Text, e.Text.Length - 1))
			{
				e.Handled = true;
			}
		}
	}
}
