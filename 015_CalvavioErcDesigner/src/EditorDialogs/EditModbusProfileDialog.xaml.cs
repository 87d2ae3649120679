/*
 * Edits a Modbus profile's channel list in a grid and keeps a channel selected after each add or
 * delete. OK runs in two stages: first the dialog's own validation, then the view model's
 * TryApplyChanges, which can still reject with a message. DialogResult is true only if both stages
 * pass.
 */
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.ViewModels;
using Calvavio.ErcDesigner.Helpers;
using System.Windows;

namespace Calvavio.ErcDesigner.EditorDialogs
{
    public partial class EditModbusProfileDialog : Telerik.Windows.Controls.RadWindow
    {
        private readonly EditModbusProfileViewModel _model;

        //Full constructor
        public EditModbusProfileDialog (EditModbusProfileViewModel model)
        {
            _model = model;
            InitializeComponent();
            DataContext = _model;
        }

        //NEW channel button
        private void BtnNewChannel_Click (object sender, RoutedEventArgs e)
        {
            // Selecting the channel that AddChannel returns puts the new row in focus for editing.
            channelGridView.SelectedItem = _model.AddChannel();
        }

        //DELETE channel button
        private void BtnDeleteChannel_Click (object sender, RoutedEventArgs e)
        {
            ModbusProfileChannel channel = channelGridView.SelectedItem as ModbusProfileChannel;

            // With nothing selected, or a selection that is not a channel, nothing is deleted.
            if (channel == null)
            {
                return;
            }

            // The index is read before removal so the selection can stay near the same position.
            int index = _model.Channels.IndexOf(channel);

            _model.Channels.Remove(channel);

            if (_model.Channels.Count > 0)
            {
                // Min keeps the index in range. If you delete the last of three channels (index
                // 2), Min(2, 1) selects the new last one. If you delete index 0, the item that
                // moved up to index 0 is selected.
                channelGridView.SelectedItem = _model.Channels[System.Math.Min(index, _model.Channels.Count - 1)];
            }
        }

        //OK Button
        private void BtnOk_Click (object sender, RoutedEventArgs e)
        {
            // Values that the dialog reports as invalid stop OK here, before TryApplyChanges can
            // apply anything.
            if (DialogValidation.HasErrors(this))
            {
                RadMessageBox.Show("One or more profile values are not valid.");

                return;
            }

            string invalidMessage = null;

            if (!_model.TryApplyChanges(out invalidMessage))
            {
                RadMessageBox.Show(invalidMessage);

                return;
            }

            DialogResult = true;

            Close();
        }

        //Cancel Button
        private void BtnCancel_Click (object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ChannelGridView_Loaded (object sender, RoutedEventArgs e)
        {
            // For an empty channel list, FirstOrDefault gives null and clears the selection.
            channelGridView.SelectedItem = _model.Channels.FirstOrDefault();
        }
    }
}
