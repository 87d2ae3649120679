/*
 * Checks a Modbus device's name and unit ID before the dialog may close with success. The checks
 * run in order and stop at the first error. The name must pass ValidateIdentifier and be unique
 * among the gateway's other devices. The unit ID text must parse to a value from 0 through 255,
 * and no other device on the gateway may already use that unit ID. Only the first error found is
 * shown, and the dialog stays open.
 */
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcDesigner.ViewModels;
using System.Windows;

namespace Calvavio.ErcDesigner.EditorDialogs;

/// <summary>
/// This object is edits of Modbus device items.
/// </summary>
public partial class EditModbusDeviceDialog : Telerik.Windows.Controls.RadWindow
{
    private readonly EditModbusDeviceViewModel _model;

    public EditModbusDeviceDialog(
        EditModbusDeviceViewModel model)
    {
        _model = model;
        InitializeComponent();
        DataContext = _model;
    }

#pragma warning disable CA1822 // Member als statisch markieren
#pragma warning disable IDE0060 // Nicht verwendete Parameter entfernen
    /// <summary>
    /// Handle Ok-Click events
    /// </summary>
    private void OkButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        string? errorMessage = null;
        // This stays 0 unless the text parses; the range check then keeps values such as 300 or -1
        // from reaching the model.
        int unitId = 0;

        if (Validator.ValidateIdentifier(
                _model.DeviceName,
                out errorMessage))
        {
            // The device being edited is excluded by reference, so keeping its own current name is
            // allowed; the name comparison is case-sensitive.
            if (_model.Gateway.ModbusDeviceList.Any(
                device => device != _model.ModbusDevice &&
                    device.Name == _model.DeviceName))
            {
                errorMessage =
                    "Cannot rename, the Modbus device name already exists.";
            }
        }

        if (errorMessage == null &&
            (!int.TryParse(
                    _model.UnitIdText,
                    out unitId) ||
                unitId < 0 ||
                unitId > 255))
        {
            errorMessage = "The Unit ID should be between 0 and 255.";
        }

        if (errorMessage == null)
        {
            // The model receives the parsed value here, ahead of the duplicate check, and keeps it
            // even when that check fails.
            _model.UnitId = unitId;

            if (_model.Gateway.ModbusDeviceList.Any(
                device => device != _model.ModbusDevice &&
                    device.UnitId == _model.UnitId))
            {
                errorMessage =
                    "The Unit ID is already used by another Modbus device on this gateway.";
            }
        }

        // Any message set by an earlier step stops the close, so the dialog result is set only
        // after every check has passed.
        if (!string.IsNullOrEmpty(errorMessage))
        {
            RadMessageBox.Show(errorMessage);
            return;
        }

        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
#pragma warning restore IDE0060 // Nicht verwendete Parameter entfernen
#pragma warning restore CA1822 // Member als statisch markieren
}
