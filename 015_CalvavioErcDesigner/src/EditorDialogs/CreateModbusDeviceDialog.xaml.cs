/*
 * Checks the Modbus device creation inputs when OK is pressed. A profile must be selected, and the
 * name must be a valid identifier not already used on the gateway. The Unit ID text must parse to
 * a number from 0 to 255 that no device on the same gateway uses. Each check runs only while no
 * earlier one has set a message, and only a clean run closes with a true result.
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
	/// Interaction logic for CreateModbusDeviceDialog.xaml
	/// </summary>
	public partial class CreateModbusDeviceDialog : RadWindow
	{
		private readonly CreateModbusDeviceViewModel _model;
		public CreateModbusDeviceDialog(CreateModbusDeviceViewModel model)
		{
			_model = model;
			InitializeComponent();
			DataContext = _model;
		}

		private void OkButton_Click(object sender, RoutedEventArgs e)
		{
			string message = null;
			int intValue = 0;

			if (_model.SelectedItem == null)
			{
				message = "Cannot create, there is no Modbus profile selected.";
			}

			// Unlike the DMX fixture name check, this comparison is case-sensitive.
			if (message == null && Validator.ValidateIdentifier(_model.DeviceName, out message) && _model.Gateway.ModbusDeviceList.Any(device => device.Name == _model.DeviceName))
			{
				message = "Cannot create, the Modbus device name already exists.";
			}

			if (message == null)
			{
				if (!int.TryParse(_model.UnitIdText, out intValue) || intValue < 0 || intValue > 255)
				{
					message = "Cannot create, the Unit ID should be between 0 and 255.";
				}
			}
			if (message == null)
			{
				// The parsed ID is stored on the view model before the duplicate test, so it stays
				// updated even when that test fails.
				_model.UnitId = intValue;
				if (_model.Gateway.ModbusDeviceList.Any(device => device.UnitId == _model.UnitId))
				{
					message = "Cannot create, the Unit ID is already used by another Modbus device on this gateway.";
				}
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
			_model.SelectedItem = _model.Items.FirstOrDefault(item => item.IsChecked);
		}

		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}
	}
}
