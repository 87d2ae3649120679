/*
 * Keeps the node picked by a checked radio button identified on its device. Whenever visibility
 * changes or a radio button is clicked, IdentifyHardwareAsync stores the first checked item as
 * SelectedItem and asks ConnectionService to identify that node by NodeId on
 * Model.Device.HardwareId, or resets node identification on that device when nothing is checked.
 * Nothing is sent in design mode or without a bound DiscoveredDeviceNodesViewModel.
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
    public partial class DiscoveredNodes : UserControl
    {
        private async Task IdentifyHardwareAsync()
        {
            if (Model != null && !DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                Model.SelectedItem = Model.Items.FirstOrDefault(x => x.IsChecked);

                if (Model.SelectedItem != null)
                {
                    // Both the identify and reset calls read Model.Device.HardwareId, so the bound
                    // view model needs its Device set.
                    await ConnectionService.Instance.IdentifyNodeAsync(
                        Model.Device.HardwareId,
                        Model.SelectedItem.Item.NodeId);
                }
                else await ConnectionService.Instance.ResetIdentifyNodeAsync(Model.Device.HardwareId);
            }
        }

        #region Properties

        private DiscoveredDeviceNodesViewModel Model => DataContext as DiscoveredDeviceNodesViewModel;

        #endregion

        #region Public methods

        public DiscoveredNodes()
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
