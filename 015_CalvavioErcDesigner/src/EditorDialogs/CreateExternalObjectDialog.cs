using System.Linq;
using System.Windows;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcDesigner.ViewModels;
using Telerik.Windows.Controls;

namespace Calvavio.ErcDesigner.EditorDialogs;

public partial class CreateExternalObjectDialog : RadWindow
{
    private readonly CreateExternalObjectViewModel _model;

    public CreateExternalObjectDialog(CreateExternalObjectViewModel model)
    {
        _model = model;

        InitializeComponent();

        DataContext = _model;
    }

    private void CreateButton_Click(object sender, RoutedEventArgs e)
    {
        if (Validator.ValidateIdentifier(_model.ObjectId, out string errorMessage) &&
            RoomDirector.Instance.ObjectIdExists(_model.ObjectId))
        {
            errorMessage = "Cannot create, the Object Id already exists.";
        }

        if (!string.IsNullOrEmpty(errorMessage))
        {
            RadMessageBox.Show(errorMessage, MessageBoxButton.OK);
            return;
        }

        //Note:
        // The dialog closing event should not be handled due to a bug in the RadWindow component.
        // If the DialogResult is set and the dialog is closed by the user, the window is lost (cannot be opened again).
        DialogResult = true;
        Close();
    }

    private void RadioButton_Click(object sender, RoutedEventArgs e)
    {
        _model.SelectedItem = _model.Items.FirstOrDefault(x => x.IsChecked);
    }
}
