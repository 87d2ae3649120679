/*
 * Hosts the DMX personality template editor, which confirms, exports and imports through
 * EditDmxPersonalityViewModel; the caller reads the view model back through Model. OK demands at
 * least one channel. A read-only template is then simply confirmed, while an editable one must
 * pass binding validation before TryApplyChanges accepts or rejects the edit. Export and import go
 * through .rxdmxp file dialogs, and any exception they raise is shown as a message instead of
 * propagating.
 */
using System;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Helpers;

namespace Calvavio.ErcDesigner.EditorDialogs
{
    public partial class EditDmxPersonalityDialog
    {
        private const string DmxPersonalityFileFilter = "Calvavio DMX Template (*.rxdmxp)|*.rxdmxp";

        private readonly EditDmxPersonalityViewModel _model;

        internal EditDmxPersonalityDialog(EditDmxPersonalityViewModel model)
        {
            _model = model;
            InitializeComponent();
            DataContext = _model;
        }

        internal EditDmxPersonalityViewModel Model => _model;

        private void BtnCancel_Click(object? sender, RoutedEventArgs e) => Close();

        private void BtnOk_Click(object? sender, RoutedEventArgs e)
        {
            // This check runs before IsReadonly, so even a read-only template with no entries
            // cannot be confirmed.
            if (_model.Entries.Count == 0)
            {
                RadMessageBox.Show("Add at least one channel.");
                return;
            }

            if (!_model.IsReadonly)
            {
                if (DialogValidation.HasErrors(this))
                {
                    RadMessageBox.Show("One or more template values are not valid.");
                    return;
                }

                if (!_model.TryApplyChanges(out string errorMessage))
                {
                    RadMessageBox.Show(errorMessage);
                    return;
                }
            }

            DialogResult = true;
            Close();
        }

        private void BtnExport_Click(object? sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog
            {
                Filter = DmxPersonalityFileFilter,
                DefaultExt = ".rxdmxp",
                AddExtension = true,
                FileName = string.Join("_", (_model.Title ?? "DMX Template").Split(Path.GetInvalidFileNameChars())) + ".rxdmxp"
            };

            if (dialog.ShowDialog() == true)
            {
                try { _model.Export(dialog.FileName); }
                catch (Exception ex) { RadMessageBox.Show("Export failed. Error: " + ex.Message); }
            }
        }

        private void BtnImport_Click(object? sender, RoutedEventArgs e)
        {
            // Checked before the file dialog opens, so the user is not asked to pick a file that
            // could not be imported.
            if (!_model.CanImport)
            {
                RadMessageBox.Show("Import is only possible in an empty template.");
                return;
            }

            var dialog = new OpenFileDialog
            {
                Filter = DmxPersonalityFileFilter,
                DefaultExt = ".rxdmxp",
                Multiselect = false
            };

            if (dialog.ShowDialog() == true)
            {
                try { _model.Import(dialog.FileName); }
                catch (Exception ex) { RadMessageBox.Show("Import failed. Error: " + ex.Message); }
            }
        }
    }
}
