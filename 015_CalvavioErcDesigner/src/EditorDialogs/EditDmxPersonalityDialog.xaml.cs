/*
 * Edits a DMX fixture template through its view model, which is bound as the data context and does
 * the applying, importing and exporting. OK accepts only a template with at least one channel.
 * When the template is editable, binding validation and TryApplyChanges must both pass first; a
 * read-only template closes with success without applying anything. Import and export use .rxdmxp
 * files chosen in standard file dialogs, and any exception they throw is shown as a message
 * instead of leaving the handler.
 */
using Microsoft.Win32;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Helpers;
using System.IO;
using System.Windows;

namespace Calvavio.ErcDesigner.EditorDialogs
{
    public partial class EditDmxPersonalityDialog : Telerik.Windows.Controls.RadWindow
    {
        private const string DmxPersonalityFileFilter = "Calvavio DMX Template (*.rxdmxp)|*.rxdmxp";
        private readonly EditDmxPersonalityViewModel _model;

        internal EditDmxPersonalityDialog(
            EditDmxPersonalityViewModel model)
        {
            _model = model;
            InitializeComponent();
            DataContext = _model;
        }

        internal EditDmxPersonalityViewModel Model => _model;

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // The channel count is checked even for read-only templates, so an empty template can
            // never be confirmed.
            if (_model.Entries.Count == 0)
            {
                RadMessageBox.Show(
                    "Add at least one channel.");
                return;
            }

            if (!_model.IsReadonly)
            {
                if (DialogValidation.HasErrors(this))
                {
                    RadMessageBox.Show(
                        "One or more template values are not valid.");
                    return;
                }

                // This runs last, so the model only sees values that already passed the dialog's
                // binding validation; on failure the dialog stays open and shows the model's
                // message.
                if (!_model.TryApplyChanges(out var errorMessage))
                {
                    RadMessageBox.Show(errorMessage);
                    return;
                }
            }

            DialogResult = true;
            Close();
        }

        private void BtnExport_Click(
            object sender,
            RoutedEventArgs e)
        {
            // Invalid file name characters in the title are replaced by underscores, e.g. the
            // title "Par/64" becomes "Par_64.rxdmxp"; a null title falls back to "DMX Template".
            SaveFileDialog saveFileDialog = new()
            {
                Filter = DmxPersonalityFileFilter,
                DefaultExt = ".rxdmxp",
                AddExtension = true,
                FileName =
                    $"{string.Join("_", (_model.Title ?? "DMX Template") .Split(Path.GetInvalidFileNameChars()))}" +
                    ".rxdmxp"
            };

            if (saveFileDialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                _model.Export(saveFileDialog.FileName);
            }
            catch (Exception exception)
            {
                RadMessageBox.Show(
                    $"Export failed. Error: {exception.Message}");
            }
        }

        private void BtnImport_Click(
            object sender,
            RoutedEventArgs e)
        {
            // The model's CanImport decides whether the template counts as empty; otherwise no
            // file dialog is opened at all.
            if (!_model.CanImport)
            {
                RadMessageBox.Show(
                    "Import is only possible in an empty template.");
                return;
            }

            OpenFileDialog openFileDialog = new()
            {
                Filter = DmxPersonalityFileFilter,
                DefaultExt =
                    ".rxdmxp",
                Multiselect = false
            };

            if (openFileDialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                _model.Import(openFileDialog.FileName);
            }
            catch (Exception exception)
            {
                RadMessageBox.Show(
                    $"Import failed. Error: {exception.Message}");
            }
        }
    }
}
