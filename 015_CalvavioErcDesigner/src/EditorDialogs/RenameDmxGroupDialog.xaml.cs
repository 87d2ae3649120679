/*
 * Lets the user rename a DMX group through the bound ObjectIdViewModel and closes with
 * DialogResult true only when the new id passes validation and no group or object already uses it.
 */
using System.Windows;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcDesigner.ViewModels;
using Telerik.Windows.Controls;

namespace Calvavio.ErcDesigner.EditorDialogs
{
    public partial class RenameDmxGroupDialog : RadWindow
    {
        private readonly ObjectIdViewModel _model;
        private readonly DmxGroupModel _group;

        public RenameDmxGroupDialog(ObjectIdViewModel model, DmxGroupModel group)
        {
            _model = model;
            _group = group;
            InitializeComponent();
            DataContext = model;
        }

        private void RenameButton_Click(object sender, RoutedEventArgs e)
        {
            string? message = null;
            // The validator runs even when the id is unchanged, so an invalid unchanged id is
            // still rejected; the uniqueness checks run only for a valid, changed id.
            if (Validator.ValidateIdentifier(_model.ObjectId, out message) && _model.ObjectId != _model.OriginalObjectId)
            {
                if (RoomDirector.Instance.DmxGroupViewModel.GroupIdExists(_model.ObjectId, _group)
                    || RoomDirector.Instance.ObjectIdExists(_model.ObjectId))
                {
                    message = "Cannot rename, the DMX Group ID already exists as a group or object.";
                }
            }

            // Acceptance depends only on whether a message was set, not on the validator's return
            // value.
            if (!string.IsNullOrEmpty(message))
            {
                RadMessageBox.Show(message, MessageBoxButton.OK, false);
                return;
            }

            DialogResult = true;
            Close();
        }
    }
}
