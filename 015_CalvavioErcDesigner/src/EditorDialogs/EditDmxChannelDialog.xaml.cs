/*
 * Confirms a DMX channel edit in two stages: DialogValidation.HasErrors on the window first, then
 * the view model's TryValidate. Either failure shows a message and keeps the dialog open.
 */
using System.Windows;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcDesigner.ViewModels;

namespace Calvavio.ErcDesigner.EditorDialogs
{
    public partial class EditDmxChannelDialog
    {
        private readonly EditDmxChannelViewModel _model;

        public EditDmxChannelDialog(EditDmxChannelViewModel model)
        {
            InitializeComponent();
            _model = model;
            DataContext = model;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            if (DialogValidation.HasErrors(this))
            {
                RadMessageBox.Show("Enter a valid DMX channel.");
                return;
            }
            if (!_model.TryValidate(out var message))
            {
                RadMessageBox.Show(message);
                return;
            }
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Closes without setting DialogResult, so the edit is not confirmed.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
    }
}
