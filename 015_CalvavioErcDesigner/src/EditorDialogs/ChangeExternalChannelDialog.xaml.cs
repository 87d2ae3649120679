/*
 * Edits an external channel's name on the given view model and closes with a true result only when
 * Validator accepts the name as an identifier.
 */
namespace Calvavio.ErcDesigner.EditorDialogs
{
	using System.Windows;

	using Helpers;

	using Calvavio.ErcDesigner.ViewModels;

	using Telerik.Windows.Controls;

	/// <summary>
	/// Interaction logic for ChangeExternalChannelDialog.xaml.
	/// </summary>
	public partial class ChangeExternalChannelDialog : RadWindow
	{
		private CreateExternalChannelViewModel _model;

		public ChangeExternalChannelDialog(CreateExternalChannelViewModel model)
		{
			this._model = model;

			this.InitializeComponent();
			this.DataContext = this._model;
		}

		private void OkButton_Click(object sender, RoutedEventArgs e)
		{
			if (!Validator.ValidateIdentifier(this._model.ChannelName, out var error))
			{
				// The validator's error text is wrapped, giving "Cannot change, <error>." in the
				// message box.
				RadMessageBox.Show("Cannot change, " + error + ".", MessageBoxButton.OK, false);
				return;
			}

			this.DialogResult = true;
			this.Close();
		}
	}
}
