/*
 * Asks for a name, pre-filled and fully selected on load so that typing replaces it. The caller's
 * callback validates the name; when it throws ArgumentException or InvalidOperationException, the
 * message is shown inline and the dialog stays open.
 */
using System.Windows;

using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace Calvavio.ErcDesigner.EditorDialogs
{
    /// <summary>
    /// Asks for a part or group name.
    /// </summary>

    public partial class RoomOrganizationNameDialog : RadWindow
    {
        private readonly Action<string> _accept;

        public RoomOrganizationNameDialog(string title, string name, Action<string> accept)
        {
            InitializeComponent();
            Header = title;

            nameInput.Text = name;

            _accept = accept;
            Loaded += (_, _) =>
            {
                nameInput.Focus();
                nameInput.SelectAll();
            };
        }

        private void Accept_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The text is passed exactly as typed, and other exception types propagate.
                _accept(nameInput.Text);
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                errorMessage.Text = ex.Message;
                return;
            }

            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
