/*
 * Creates a device either from the list of all device types or from discovered hardware, with
 * radio buttons switching between the two modes and updating DeviceType. Create validates the
 * selection and the object id. On error it shows a message box and stays open; otherwise it closes
 * with DialogResult true.
 */
using System.Linq;
using System.Windows;
using Calvavio.ErcDesigner.ViewModels;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcPrimitives.Types;
using Telerik.Windows.Controls;

namespace Calvavio.ErcDesigner.EditorDialogs {

  public partial class CreateDeviceDialog {
    private readonly CreateDeviceViewModel _model;

    public CreateDeviceDialog(CreateDeviceViewModel model) {
      _model = model;

      InitializeComponent();
      DataContext = _model;
    }


    private void CreateButton_Click(object sender, RoutedEventArgs e) {
      string? error = null;

      // Cleared first so that hardware is set only when the discovered-devices mode is checked.
      _model.SelectedHardware = null;
      if (foundDevices.IsChecked ?? false) {
        _model.SelectedHardware = _model.DiscoveredDevices.SelectedItem?.Item;
        if (_model.SelectedHardware == null) {
          error = string.Format("Cannot create, there is no device selected.");
        }
      }

      // ValidateIdentifier fills error for an invalid id, and the short circuit then skips the
      // existence check. A valid id that already exists gets the duplicate message instead.
      if ((error == null) &&
          Validator.ValidateIdentifier(_model.ObjectId, out error) &&
          RoomDirector.Instance.ObjectIdExists(_model.ObjectId)
         ) {
        error = string.Format("Cannot create, the Object Id already exists.");
      }

      if (!string.IsNullOrEmpty(error)) {
        RadMessageBox.Show(error);
        return;
      }

      DialogResult = true;
      Close();
    }
    
    
    private void RadioButton_Click(object sender, RoutedEventArgs e) {
      _model.SelectedItem = _model.Items.FirstOrDefault(x => x.IsChecked);
    }


    private void AllDevices_Checked(object sender, RoutedEventArgs e) {
      if (_model != null) {
        _model.UseDiscoveredHardware = false;
        // With no type selected, DeviceType falls back to its default value.
        _model.DeviceType = _model.SelectedItem?.Item.DeviceType ?? default(DeviceType);
      }
    }

    private void FoundDevices_Checked(object sender, RoutedEventArgs e) {
      if (_model == null) {
        return;
      }

      _model.UseDiscoveredHardware = true;
      // Reselects the checked discovered entry, so its type drives DeviceType and
      // CreateButton_Click reads it as the hardware.
      _model.DiscoveredDevices.SelectedItem = _model.DiscoveredDevices.Items.FirstOrDefault(item => item.IsChecked);
      _model.DeviceType = _model.DiscoveredDevices.SelectedItem?.Item.DeviceType ?? default(DeviceType);
    }
  }
}
