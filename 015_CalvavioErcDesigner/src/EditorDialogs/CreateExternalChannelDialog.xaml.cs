/*
 * Checks the new external channel name when Create is pressed. The identifier rule comes first,
 * then the view model's per-device duplicate test, and the dialog closes with a true result only
 * if both pass. Radio button clicks copy the checked entry into the view model's SelectedItem.
 */
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcDesigner.ViewModels;
using System.Linq;
using System.Windows;
using Telerik.Windows.Controls;

namespace Calvavio.ErcDesigner.EditorDialogs
{
	/// <summary>
	/// Interaction logic for CreateExternalChannelDialog.xaml
	/// </summary>
	public partial class CreateExternalChannelDialog : RadWindow
	{
		private readonly CreateExternalChannelViewModel _model;

		public CreateExternalChannelDialog(CreateExternalChannelViewModel model)
		{
			_model = model;
			InitializeComponent();
			DataContext = _model;
		}

		private void CreateButton_Click(object sender, RoutedEventArgs e)
		{
			string message;
			if (!Validator.ValidateIdentifier(_model.ChannelName, out message))
			{
				// The validator's own message is wrapped into a full sentence.
				RadMessageBox.Show("Cannot create, " + message + ".");
				return;
			}
			if (_model.ChannelNameExists(_model.ChannelName))
			{
				RadMessageBox.Show("Cannot create, the channel name already exists on this device.");
				return;
			}

			DialogResult = true;
			Close();
		}

		private void RadioButton_Click(object sender, RoutedEventArgs e)
		{
			_model.SelectedItem = _model.Items.FirstOrDefault(x => x.IsChecked);
		}
	}
}
