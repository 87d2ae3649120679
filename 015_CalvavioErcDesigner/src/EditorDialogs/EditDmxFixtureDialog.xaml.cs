/*
 * Confirms a DMX fixture edit once the view model validates, and shows its message otherwise.
 */
using System.Windows;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcDesigner.ViewModels;

namespace Calvavio.ErcDesigner.EditorDialogs
{
    public partial class EditDmxFixtureDialog
    {
        private readonly EditDmxFixtureViewModel _model;

        public EditDmxFixtureDialog(EditDmxFixtureViewModel model)
        {
            _model = model;
            InitializeComponent();
            DataContext = _model;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // The return value is not used: OK is accepted whenever the message comes back null or
            // empty.
            _model.TryValidate(out var message);
            if (!string.IsNullOrEmpty(message))
            {
                RadMessageBox.Show(message);
                return;
            }

            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e) => Close();
    }
}
