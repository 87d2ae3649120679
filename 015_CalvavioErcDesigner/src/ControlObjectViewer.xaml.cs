/*
 * Handles the toolbar and grid events of a view that lists actuator objects, and makes every
 * change through the shared RoomDirector instance and its ControlObjectViewModel. To create an
 * object, it proposes an id, lets the user edit it in a dialog, and only then adds the item. To
 * delete one, it asks RoomDirector for permission, removes references to the id, and then removes
 * the item. Channel assignment, clearing, rename and the test command all act on whatever row
 * mainGridView currently has selected.
 */
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.EditorDialogs;
using Calvavio.ErcDesigner.ViewModels;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;


namespace Calvavio.ErcDesigner
{
    public partial class ControlObjectViewer : UserControl
    {
        public ControlObjectViewer()
        {
            InitializeComponent();
        }

        private void BtnNew_Click(object sender, RoutedEventArgs e)
        {
            // The id from CreateNewObjectId is only a proposal; the dialog edits
            // viewModel.ObjectId in place, and the final value is read after it closes.
            var viewModel = new ObjectIdViewModel
            {
                ObjectId = RoomDirector.Instance.CreateNewObjectId("ActuatorObject")
            };

            // ShowDialog returns a nullable bool, so a cancelled or closed dialog (false or null)
            // creates nothing.
            if (new RenameObjectDialog(viewModel)
            {
                Header = "New Actuator Object",
                Owner = Application.Current.MainWindow,

            }.ShowDialog() == true)
            {
                this.mainGridView.SelectedItem = RoomDirector.Instance.ControlObjectViewModel.NewItem(viewModel.ObjectId);
                // Setting CurrentItem and scrolling make the new row the focused, visible one, not
                // just the selected one.
                this.mainGridView.CurrentItem = this.mainGridView.SelectedItem;
                this.mainGridView.ScrollIntoView(this.mainGridView.SelectedItem);
            }
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (this.mainGridView.SelectedItem != null)
            {
                var selectedItem = this.mainGridView.SelectedItem as ControlObjectModel;
                // When IsObjectAllowedToDelete returns false, the click does nothing; otherwise
                // references go first and the item second.
                if (RoomDirector.Instance.IsObjectAllowedToDelete(selectedItem.Id))
                {
                    RoomDirector.Instance.DeleteObjectReferences(selectedItem.Id);

                    RoomDirector.Instance.ControlObjectViewModel.DeleteItem(selectedItem);
                }
            }
        }

        private void MainGridView_DataLoaded(object sender, System.EventArgs e)
        {
            // An existing selection survives a reload; only an empty selection over a non-empty
            // grid falls back to the first row.
            if (this.mainGridView.SelectedItem == null && this.mainGridView.HasItems)
            {
                this.mainGridView.SelectedItem = this.mainGridView.Items[0];
            }
        }

        private void BtnRenameObjectId_Click(object sender, RoutedEventArgs e)
        {
            RoomDirector.Instance.RenameObject(mainGridView.SelectedItem as ObjectModel);
        }

        private void ChannelComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var internalObjectComboBox = sender as RadComboBox;
            // Acting only while the drop-down is open limits assignment to the user's own picks;
            // selection changes made by binding while it is closed are ignored.
            if (internalObjectComboBox.IsDropDownOpen && this.mainGridView.SelectedItem != null && e.AddedItems.Count > 0)
            {
                if (this.mainGridView.SelectedItem is not ObjectModel selectedItem)
                    return;
                (e.AddedItems[0] as DeviceChannelModel).MakeObjectAssignment(selectedItem);
            }
        }

        private void ClearAssignmentButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.mainGridView.SelectedItem != null)
            {
                (this.mainGridView.SelectedItem as ObjectModel)?.DeviceChannel?.ClearObjectAssignment();
            }
        }

        private void TestButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.mainGridView.SelectedItem != null)
            {
                var controlObject = this.mainGridView.SelectedItem as ControlObjectModel;
                // The returned task is not awaited, so the handler returns at once while the test
                // command runs.
                controlObject?.SendTestCommandOnChangeAsync(true);
            }
        }
    }
}
