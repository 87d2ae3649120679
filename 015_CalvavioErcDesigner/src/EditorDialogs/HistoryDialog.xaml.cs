/*
 * Lets the user pick a history entry to load. Load closes with DialogResult true only when
 * SelectedItem is set. Close leaves DialogResult unset.
 */
using Calvavio.ErcDesigner.ViewModels;
using Calvavio.ErcDesigner.Helpers;

using System.Windows;

namespace Calvavio.ErcDesigner.EditorDialogs
{
    /// <summary>
    /// The dialog for managing the history
    /// </summary>
    public partial class HistoryDialog : Telerik.Windows.Controls.RadWindow
    {
        private readonly HistoryViewModel _model;

        //Full constructor
        public HistoryDialog (HistoryViewModel model)
        {
            _model = model;
            InitializeComponent();
            DataContext = _model;
        }

        //Load Button
        private void LoadButton_Click (object sender, RoutedEventArgs e)
        {
            string invalidMessage = null;

            // Without a selection, Load keeps the dialog open and shows a message instead of
            // confirming.
            if (_model.SelectedItem == null)
            {
                invalidMessage = "Cannot load, there is no file selected.";
            }

            if (!String.IsNullOrEmpty(invalidMessage))
            {
                RadMessageBox.Show(invalidMessage);

                return;
            }

            // A true result tells the caller to load the view model's SelectedItem.
            DialogResult = true;
            Close();
        }

        //Close Button
        private void CloseButton_Click (object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
