/*
 * Checks the IPv4 address in the bound model before closing with a true result. On failure it
 * shows a message and returns focus to the input; on success it writes the parsed address back in
 * canonical dotted form.
 */
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcDesigner.ViewModels;
using System.Net;

using System.Net.Sockets;

using System.Windows;
using Telerik.Windows.Controls;

namespace Calvavio.ErcDesigner.EditorDialogs
{
    /// <summary>
    /// Interaction logic for SetFixedIpAddressDialog.xaml
    /// </summary>

    public partial class SetFixedIpAddressDialog : RadWindow
    {
        private readonly SetFixedIpAddressViewModel _model;

        public SetFixedIpAddressDialog(SetFixedIpAddressViewModel model)
        {
            _model = model;
            InitializeComponent();
            DataContext = model;
        }

        private void SetButton_Click(object sender, RoutedEventArgs e)
        {
            if (!IPAddress.TryParse(_model.IpAddress, out var address) ||
                address.AddressFamily != AddressFamily.InterNetwork ||
                !IsUsableFixedAddress(address))
            {
                RadMessageBox.Show("Enter a usable IPv4 address.", MessageBoxButton.OK, false);
                IpAddressTextBox.Focus();
                return;

            }

            _model.IpAddress = address.ToString();
            DialogResult = true;
            Close();
        }

        private static bool IsUsableFixedAddress(IPAddress address)
        {
            var octets = address.GetAddressBytes();
            return octets[0] is not 0 and not 127 and < 224
                && octets[3] is not 0 and not 255;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
