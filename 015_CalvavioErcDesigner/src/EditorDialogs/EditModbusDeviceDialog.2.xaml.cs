/*
 * Checks the edits to one Modbus device before the dialog accepts them. The name must pass the
 * identifier check and be unique on the gateway. The Unit ID text must parse to 0–255 and not be
 * used by another device. Each check runs only if the earlier ones passed, so the first failure is
 * the one shown.
 */
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.ViewModels;
using Calvavio.ErcDesigner.Helpers;
using System.Windows;

namespace Calvavio.ErcDesigner.EditorDialogs
{
    public partial class EditModbusDeviceDialog : Telerik.Windows.Controls.RadWindow
    {
        private readonly EditModbusDeviceViewModel _model;

        //Full constructor
        public EditModbusDeviceDialog (EditModbusDeviceViewModel model)
        {
            _model = model;
            InitializeComponent();
            DataContext = _model;
        }

        //OK Button
        private void OkButton_Click (object sender, RoutedEventArgs e)
        {
            string invalidMessage = null;
            int unitId = 0;

            // The duplicate search runs only when the identifier is valid; an invalid name keeps
            // the message from ValidateIdentifier. The device being edited is excluded, so keeping
            // its own name is allowed.
            if (Validator.ValidateIdentifier(_model.DeviceName, out invalidMessage)
                && _model.Gateway.ModbusDeviceList.Any(device => device != _model.ModbusDevice && device.Name == _model.DeviceName))
            {
                invalidMessage = "Cannot rename, the Modbus device name already exists.";
            }

            if (invalidMessage == null)
            {
                // The range is inclusive: "0" and "255" pass, while "256", "-1" and "abc" are
                // rejected.
                if (!int.TryParse(_model.UnitIdText, out unitId) || unitId < 0 || unitId > 255)
                {
                    invalidMessage = "The Unit ID should be between 0 and 255.";
                }
            }

            if (invalidMessage == null)
            {
                // The parsed value is stored on the model before the duplicate check, which
                // compares other devices against this stored value.
                _model.UnitId = unitId;

                if (_model.Gateway.ModbusDeviceList.Any(device => device != _model.ModbusDevice && device.UnitId == _model.UnitId))
                {
                    invalidMessage = "The Unit ID is already used by another Modbus device on this gateway.";
                }
            }

            if (!string.IsNullOrEmpty(invalidMessage))
            {
                RadMessageBox.Show(invalidMessage);

                return;
            }

            // Callers read DialogResult true as confirmation that every check passed.
            DialogResult = true;

            Close();
        }

        //Cancel Button
        private void CancelButton_Click (object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
