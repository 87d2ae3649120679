/*
 * Code-behind for an output-object editor built around mainGridView, with RoomDirector and its
 * OutputViewModel holding the data. A new output gets a generated id that the user confirms in a
 * RenameObjectDialog; the selection then moves to the new item. Deleting checks permission, then
 * clears references before removing the item. The set and reset buttons send a command through the
 * hub connection and then mirror the result as 1 or 0 on the selected output's TestCommand. The
 * other handlers assign or clear device channels and send the test command.
 */
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.CoreConnection;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.EditorDialogs;
using Calvavio.ErcDesigner.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace Calvavio.ErcDesigner
{
    public partial class OutputViewer : UserControl
    {
        public OutputViewer()
        {
            InitializeComponent();
        }
        private void BtnNew_Click(object sender, RoutedEventArgs e)
        {
            // The dialog edits this instance's ObjectId, and the value it holds after confirmation
            // becomes the new output's id.
            var objectModel = new ObjectIdViewModel
            {
                ObjectId = RoomDirector.Instance.CreateNewObjectId("OutputObject")
            };
            var dlg = new RenameObjectDialog(objectModel)
            {
                Header = "New Output Object",
                Owner = Application.Current.MainWindow
            };

            // A result of false or null cancels, and nothing is created.
            if (dlg.ShowDialog() == true)
            {
                // The returned item is selected, made current and scrolled into view, so the new
                // row is visible.
                mainGridView.SelectedItem = RoomDirector.Instance.OutputViewModel.NewItem(objectModel.ObjectId);
                mainGridView.CurrentItem = mainGridView.SelectedItem;
                mainGridView.ScrollIntoView(mainGridView.SelectedItem);
            }
        }
        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (mainGridView.SelectedItem != null)
            {
                var objectModel = mainGridView.SelectedItem as OutputModel;
                if (RoomDirector.Instance.IsObjectAllowedToDelete(objectModel.Id) == true)
                {
                    // References are removed before the item, while its Id still resolves.
                    RoomDirector.Instance.DeleteObjectReferences(objectModel.Id);
                    RoomDirector.Instance.OutputViewModel.DeleteItem(objectModel);
                }
            }
        }
        /// <summary>
        /// Selects the first row once data loads, if nothing is selected. An empty grid keeps a
        /// null selection.
        /// </summary>
        private void MainGridView_DataLoaded(object sender, EventArgs e)
        {
            if (mainGridView.SelectedItem == null)
            {
                if (mainGridView.HasItems)
                {
                    mainGridView.SelectedItem = mainGridView.Items[0];
                }
            }
        }
        private async void BtnSet_Click(object sender, RoutedEventArgs e)
        {
            // The command target comes from the clicked button's Tag, not from the selected row.
            // The value update after the await does go to the selected row.
            string objectName = (sender as Telerik.Windows.Controls.RadButton).Tag.ToString();
            // The displayed value changes only after InvokeCommand completes. If it throws, the
            // assignment below is never reached.
            await ConnectionService.Instance.HubConnector.InvokeCommand(objectName, CommandType.AtfOutputSet, null);
            if (mainGridView.SelectedItem != null)
            {
                (mainGridView.SelectedItem as OutputModel).TestCommand.ValueAttribute = 1;
            }
        }
        private async void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            string objectName = (sender as Telerik.Windows.Controls.RadButton).Tag.ToString();
            await ConnectionService.Instance.HubConnector.InvokeCommand(objectName, CommandType.AtfOutputReset, null);
            if (mainGridView.SelectedItem != null)
            {
                (mainGridView.SelectedItem as OutputModel).TestCommand.ValueAttribute = 0;
            }
        }
        private void RenameObjectIdButton_Click(object sender, RoutedEventArgs e)
        {
            RoomDirector.Instance.RenameObject(mainGridView.SelectedItem as ObjectModel);
        }
        private void ChannelComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var comboBox = sender as Telerik.Windows.Controls.RadComboBox;
            // Only a pick made with the drop-down open assigns a channel. Changes while it is
            // closed are ignored.
            if (comboBox.IsDropDownOpen == true && mainGridView.SelectedItem != null && e.AddedItems.Count > 0)
            {
                ObjectModel object_model = mainGridView.SelectedItem as ObjectModel;
                if (object_model != null)
                {
                    (e.AddedItems[0] as DeviceChannelModel).MakeObjectAssignment(object_model);
                }
            }
        }
        private void ClearAssignmentButton_Click(object sender, RoutedEventArgs e)
        {
            if (mainGridView.SelectedItem != null)
            {
                (mainGridView.SelectedItem as ObjectModel)?.DeviceChannel?.ClearObjectAssignment();
            }
        }
        private void SetValueButton_Click(object sender, RoutedEventArgs e)
        {
            if (mainGridView.SelectedItem != null)
            {
                (mainGridView.SelectedItem as OutputModel)?.SendTestCommandAsync();
            }
        }
    }
}
