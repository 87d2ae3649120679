/*
 * Confirms a new pod name for the node bound through NodeNameViewModel and closes with
 * DialogResult true unless the name is invalid or already in the device's node list.
 */
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcDesigner.ViewModels;
using System.Linq;
using System.Windows;

namespace Calvavio.ErcDesigner.EditorDialogs;

public partial class RenameNodeDialog
{
    private readonly NodeNameViewModel _model;

    public RenameNodeDialog(NodeNameViewModel model)
    {
        _model = model;
        InitializeComponent();
        DataContext = _model;
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        string? errorMessage = null;

        // An unchanged name is accepted without validation.
        if (_model.NodeName != _model.OriginalNodeName)
        {
            // The duplicate check uses ==, so it is case-sensitive, and a name that differs only
            // in case is accepted.
            if (Validator.ValidateIdentifier(_model.NodeName, out errorMessage)
                && _model.DeviceModel.NodeList.Any(n => n.NodeName == _model.NodeName))
            {
                errorMessage = "Cannot rename, the Pod name already exists.";
            }
        }


        if (!string.IsNullOrEmpty(errorMessage))
        {
            RadMessageBox.Show(errorMessage, MessageBoxButton.OK, false);
            return;
        }

        DialogResult = true;
        Close();
    }
}
