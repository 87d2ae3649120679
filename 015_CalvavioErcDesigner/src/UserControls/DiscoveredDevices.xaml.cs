/*
 * Keeps the device picked by a checked radio button identified on the hardware side. Whenever
 * visibility changes or a radio button is clicked, IdentifyHardwareAsync stores the first checked
 * item as the view model's SelectedItem and asks ConnectionService to identify that device by
 * BoxId, or resets identification when nothing is checked. Nothing is sent in design mode or
 * without a bound DiscoveredDevicesViewModel.
 */
using Calvavio.ErcDesigner.CoreConnection;
using Calvavio.ErcDesigner.DataModels;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Calvavio.ErcDesigner.UserControls
{
    public partial class DiscoveredDevices : UserControl
    {
        private async Task IdentifyHardwareAsync()
        {
            if (Model != null && !DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                // If several items are checked, the first one in Items order wins.
                Model.SelectedItem = Model.Items.FirstOrDefault(x => x.IsChecked);

                if (Model.SelectedItem != null)
                {
                    await ConnectionService.Instance.IdentifyDeviceAsync(
                        Model.SelectedItem.Item.BoxId);
                }
                else await ConnectionService.Instance.ResetIdentifyDeviceAsync();
            }
        }

        #region Properties

        private DiscoveredDevicesViewModel Model => DataContext as DiscoveredDevicesViewModel;

        #endregion

        #region Public methods

        public DiscoveredDevices()
        {
            InitializeComponent();
        }

        #endregion

        #region Handlers

        /// <summary>
        /// Runs on both showing and hiding, so each visibility change re-sends the request for the
        /// current selection.
        /// </summary>
        private async void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            await IdentifyHardwareAsync();
        }

        private async void RadioButton_Click(object sender, RoutedEventArgs e)
        {
            await IdentifyHardwareAsync();
        }

        #endregion
    }
}
