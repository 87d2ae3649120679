/*
 * Checks the DMX fixture creation inputs when OK is pressed and closes with a true dialog result
 * only if all of them pass. Radio button clicks copy the checked entry into the view model's
 * SelectedItem. The checks run in order (selection, name, channel range, overlap), and each is
 * skipped once a message is set, so only the first problem is shown.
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
	/// Interaction logic for CreateDmxFixtureDialog.xaml
	/// </summary>
	public partial class CreateDmxFixtureDialog : RadWindow
	{
		private readonly CreateDmxFixtureViewModel _model;
		public CreateDmxFixtureDialog(CreateDmxFixtureViewModel model)
		{
			_model = model;
			InitializeComponent();
			DataContext = _model;
		}

		private void OkButton_Click(object sender, RoutedEventArgs e)
		{
			string message = null;

			if (_model.SelectedItem == null)
			{
				message = "Select a type or template.";
			}

			if (message == null && Validator.ValidateIdentifier(_model.FixtureName, out message) && _model.DeviceModel.FixtureList.Any(n => string.Equals(n.Name, _model.FixtureName, System.StringComparison.OrdinalIgnoreCase)))
			{
				message = "Cannot create, the Fixture name already exists.";
			}

			if (message == null)
			{
				// The fixture's last channel is its start plus its span minus one. For example,
				// start 510 with span 4 ends at 513 and is rejected.
				if (_model.DmxChannel < 1 || _model.DmxChannel + (_model.SelectedItem?.Item.ChannelSpan ?? 1) - 1 > 512)
				{
					message = "Cannot create, the DMX Channel should be between 1 and 512.";
				}
			}

			// Two inclusive ranges overlap when each starts no later than the other ends. An
			// existing fixture on 10–12 and a new one on 12–13 collide.
			if (message == null && 
				_model.DeviceModel.FixtureList.Any(f => 
					_model.DmxChannel <= f.DmxChannel + f.ChannelSpan - 1 
					&& _model.DmxChannel + _model.SelectedItem.Item.ChannelSpan - 1 >= f.DmxChannel))
			{
				message = "These DMX channels are already in use.";
			}

			if (!string.IsNullOrEmpty(message))
			{
				RadMessageBox.Show(message);
				return;
			}

			DialogResult = true;
			Close();
		}

		private void RadioButton_Click(object sender, RoutedEventArgs e)
		{
			_model.SelectedItem = _model.Items.FirstOrDefault(x => x.IsChecked);
		}

		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}
	}
}
