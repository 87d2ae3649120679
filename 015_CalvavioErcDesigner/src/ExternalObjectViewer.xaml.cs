/*
 * Handles the toolbar and grid events of a view that lists external objects, working through the
 * shared RoomDirector instance and its ExternalObjectViewModel. Creating an object uses a
 * dedicated dialog that yields both an id and a chosen item, after which the grid selects and
 * reveals the new row. Deletion runs only when RoomDirector allows it for the selected id, and it
 * clears references before removing the item. Start and stop commands, channel assignment and
 * clearing all act on the row currently selected in mainGridView.
 */
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.EditorDialogs;
using Calvavio.ErcDesigner.ViewModels;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;


namespace Calvavio.ErcDesigner
{
    public partial class ExternalObjectViewer : UserControl
    {
        public ExternalObjectViewer()
        {
            InitializeComponent();
        }

        private void BtnNew_Click(object sender, RoutedEventArgs e)
        {
            // The dialog edits this view model; after a true result, SelectedItem.Item and
            // ObjectId are read together to build the new object.
            var viewModel = new CreateExternalObjectViewModel
            {
                ObjectId = RoomDirector.Instance.CreateNewObjectId("Object")
            };

            // Only a true result from ShowDialog adds anything; false or null from a cancelled
            // dialog leaves the list unchanged.
            if (new CreateExternalObjectDialog(viewModel)
            {
                Owner = Application.Current.MainWindow,

            }.ShowDialog() == true)
            {
                this.mainGridView.SelectedItem = RoomDirector.Instance.ExternalObjectViewModel.NewItem(viewModel.SelectedItem.Item, viewModel.ObjectId);
                this.mainGridView.CurrentItem = this.mainGridView.SelectedItem;
                this.mainGridView.ScrollIntoView(this.mainGridView.SelectedItem);
            }
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (this.mainGridView.SelectedItem != null)
            {
                var selectedItem = this.mainGridView.SelectedItem as ExternalObjectModel;
                if (RoomDirector.Instance.IsObjectAllowedToDelete(selectedItem.Id))
                {
                    // References to the id are removed first and the item second; if
                    // IsObjectAllowedToDelete returns false, neither happens.
                    RoomDirector.Instance.DeleteObjectReferences(selectedItem.Id);
                    RoomDirector.Instance.ExternalObjectViewModel.DeleteItem(selectedItem);
                }
            }
        }

        private void MainGridView_DataLoaded(object sender, System.EventArgs e)
        {
            // Selects the first row after loading only when nothing is selected, so an existing
            // selection survives a reload.
            if (this.mainGridView.SelectedItem == null && this.mainGridView.HasItems)
            {
                this.mainGridView.SelectedItem = this.mainGridView.Items[0];
            }
        }

        private void BtnRenameObjectId_Click(object sender, RoutedEventArgs e)
        {
            RoomDirector.Instance.RenameObject(mainGridView.SelectedItem as ObjectModel);
        }

        /// <summary>
        /// Awaiting keeps the UI thread free while SendStartAsync runs; nothing is sent unless an
        /// ExternalObjectModel is selected.
        /// </summary>
        private async void StartButton_Click(object sender, RoutedEventArgs e)
        {
            var selectedItem = this.mainGridView.SelectedItem as ExternalObjectModel;
            if (selectedItem != null)
                await selectedItem.SendStartAsync();
        }

        private async void StopButton_Click(object sender, RoutedEventArgs e)
        {
            var selectedItem = this.mainGridView.SelectedItem as ExternalObjectModel;
            if (selectedItem != null)
                await selectedItem.SendStopAsync();
        }

        private void ChannelComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var internalObjectComboBox = sender as RadComboBox;
            // Acting only while the drop-down is open ignores selection changes that binding makes
            // while it is closed.
            if (internalObjectComboBox.IsDropDownOpen && this.mainGridView.SelectedItem != null && e.AddedItems.Count > 0)
            {
                if (this.mainGridView.SelectedItem is not ObjectModel selectedItem)
                    return;
                (e.AddedItems[0] as DeviceChannelModel).MakeObjectAssignment(selectedItem);
            }
        }

        /// <summary>
        /// Each null-conditional step makes the click do nothing when the row is not an ObjectModel
        /// or has no DeviceChannel.
        /// </summary>
        private void ClearAssignmentButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.mainGridView.SelectedItem != null)
            {
                (this.mainGridView.SelectedItem as ObjectModel)?.DeviceChannel?.ClearObjectAssignment();
            }
        }
    }
}
