/*
 * Adds a Pod to a device, either as a chosen node type or as one of the discovered Pods, with
 * radio buttons switching modes and updating NodeType. OK validates the selection and the Pod
 * name. On error it shows a message box and stays open; otherwise it closes with DialogResult
 * true.
 */
using System.Linq;
using System.Windows;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcDesigner.Services;
using Calvavio.ErcDesigner.ViewModels;
using Telerik.Windows.Controls;

namespace Calvavio.ErcDesigner.EditorDialogs {
  public partial class CreateDeviceNodeDialog {
    private readonly CreateDeviceNodeViewModel _model;


    public CreateDeviceNodeDialog(CreateDeviceNodeViewModel model) {
      _model = model;

      InitializeComponent();
      DataContext = _model;
    }


    private void OkButton_Click(object sender, RoutedEventArgs e) {
      string? error = null;

      // Cleared first so that a node is set only in discovered mode. It is taken from the checked
      // item rather than from SelectedItem.
      _model.SelectedNode = null;
      if (foundNodes.IsChecked ?? false) {
        _model.SelectedNode = _model.DiscoveredNodes.Items.FirstOrDefault(x => x.IsChecked)?.Item;
        if (_model.SelectedNode == null) {
          error = string.Format("Cannot create, there is no Pod selected.");
        }
      }

      // A name is rejected only when it passes identifier validation and is already used by a Pod
      // in this device's node list.
      if ((error == null) &&
          Validator.ValidateIdentifier(_model.NodeName, out error) &&
          _model.DeviceModel.NodeList.Any(n => n.NodeName == _model.NodeName)) {
        error = string.Format("Cannot create, the Pod name already exists.");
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


    private void AllNodes_Checked(object sender, RoutedEventArgs e) {
      if (_model != null) {
        _model.UseDiscoveredHardware = false;
        // With no node type selected, NodeType becomes Unknown.
        _model.NodeType = _model.SelectedItem?.Item.DeviceNodeType ?? DeviceNodeType.Unknown;
      }
    }


    private void FoundNodes_Checked(object sender, RoutedEventArgs e) {
      if (_model != null) {
        _model.UseDiscoveredHardware = true;
        _model.DiscoveredNodes.SelectedItem = _model.DiscoveredNodes.Items.FirstOrDefault(item => item.IsChecked);
        // Takes the type from the discovered node's own NodeType, falling back to Unknown when
        // nothing is checked.
        _model.NodeType = _model.DiscoveredNodes.SelectedItem?.Item.NodeType ?? DeviceNodeType.Unknown;
      }
    }


    private void CancelButton_Click(object sender, RoutedEventArgs e) {
      // Closes without setting DialogResult, so the caller treats it as not confirmed.
      Close();
    }
  }
}
