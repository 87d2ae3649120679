/*
 * Confirms a new object id bound through ObjectIdViewModel and closes with DialogResult true
 * unless the id is invalid or RoomDirector reports it as existing.
 */
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcDesigner.ViewModels;
using System.Windows;

namespace Calvavio.ErcDesigner.EditorDialogs
{
    public partial class RenameObjectDialog
    {
        private readonly ObjectIdViewModel _model;

        public RenameObjectDialog(ObjectIdViewModel model)
        {
            _model = model;
            InitializeComponent();
            DataContext = _model;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            string? errorMessage = null;
            // The && chain short-circuits: an unchanged id skips validation and is accepted, an
            // invalid one keeps the validator's message, and only a valid new id is looked up in
            // RoomDirector.
            if (_model.ObjectId != _model.OriginalObjectId && Validator.ValidateIdentifier(_model.ObjectId, out errorMessage)
                && RoomDirector.Instance.ObjectIdExists(_model.ObjectId))
            {
                errorMessage = "Cannot rename, the Object Id already exists.";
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
}
