/*
 * Collects a room name and folder for a new room project, or renames a room in edit mode. Create
 * validates in a fixed order: a folder-name policy check, non-empty name and folder, valid
 * filename characters, then a folder that does not exist yet. Only when all of these pass does the
 * dialog close with DialogResult true.
 */
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.ViewModels;
using Calvavio.ErcDesigner.Helpers;

using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Calvavio.ErcDesigner.EditorDialogs
{
    public partial class EditRoomDialog : Telerik.Windows.Controls.RadWindow
    {
        private readonly EditRoomViewModel _model;

        //Full constructor
        public EditRoomDialog (EditRoomViewModel model)
        {
            _model = model;
            InitializeComponent();
            DataContext = _model;

            // The same dialog serves both create and rename, so the header follows IsEditMode.
            if (_model.IsEditMode)
                Header = "Edit Room Name";
            else
                Header = "Create Room Project";

        }

        //Create Button
        private void CreateButton_Click (object sender, RoutedEventArgs e)
        {
            string invalidMessage = null;

            try
            {
                // Only IOException from the policy check is caught and shown here; any other
                // exception escapes the handler.
                Services.ProjectPathPolicy.ValidateFolderName(_model.RoomFolder);
            }
            catch (IOException ex)
            {
                RadMessageBox.Show(ex.Message);
                return;
            }

            // The else-if chain reports only the first failing check, and the cheap checks run
            // before the file-system lookup.
            if (String.IsNullOrEmpty(_model.RoomName))
            {
                invalidMessage = "The Room Name needs a value.";
            }
            else if (String.IsNullOrEmpty(_model.RoomFolder))
            {
                invalidMessage = "The Room Folder needs a value.";
            }
            else if (_model.RoomFolder.Any(c => System.IO.Path.GetInvalidFileNameChars().Contains(c)))
            {
                // Distinct lists each bad character once. For example, a folder "a<b<c" reports
                // just "<".
                char[] invalidCharacters = _model.RoomFolder.Where(c => System.IO.Path.GetInvalidFileNameChars().Contains(c)).Distinct().ToArray();
                string invalidString = new string(invalidCharacters);

                invalidMessage = $"The Room Folder contains invalid filename characters: {invalidString}";
            }
            else if (_model.RoomFolderExists())
            {
                invalidMessage = "Cannot save, the folder name already exists.";
            }

            if (!String.IsNullOrEmpty(invalidMessage))
            {
                RadMessageBox.Show(invalidMessage);

                return;
            }

            DialogResult = true;

            Close();
        }

        //Close Button
        private void CloseButton_Click (object sender, RoutedEventArgs e)
        {
            // Setting false explicitly marks cancellation, while the create path sets true.
            DialogResult = false;

            Close();
        }
    }
}
