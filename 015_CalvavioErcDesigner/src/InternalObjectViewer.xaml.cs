/*
 * Handles the events of a view that lists internal objects, creating, deleting, renaming and
 * test-sending them through the shared RoomDirector instance and its InternalObjectViewModel.
 * Every object created here is an InternalObjectType.Variable, named through a dialog seeded with
 * a proposed id. Actions apply to the row selected in mainGridView, and the first row is selected
 * after loading if none is.
 */
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.EditorDialogs;
using Calvavio.ErcDesigner.ViewModels;
using System.Windows;
using System.Windows.Controls;


namespace Calvavio.ErcDesigner
{
    public partial class InternalObjectViewer : UserControl
    {
        public InternalObjectViewer()
        {
            InitializeComponent();
        }

        private void BtnNew_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = new ObjectIdViewModel
            {
                ObjectId = RoomDirector.Instance.CreateNewObjectId("Variable")
            };

            if (new RenameObjectDialog(viewModel)
            {
                Header = "New Variable",
                Owner = Application.Current.MainWindow,

            }.ShowDialog() == true)
            {
                // The type is fixed to Variable; the dialog supplies only the id, and a false or
                // null result creates nothing.
                this.mainGridView.SelectedItem = RoomDirector.Instance.InternalObjectViewModel.NewItem(InternalObjectType.Variable, viewModel.ObjectId);
                this.mainGridView.CurrentItem = this.mainGridView.SelectedItem;
                this.mainGridView.ScrollIntoView(this.mainGridView.SelectedItem);
            }
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (this.mainGridView.SelectedItem != null)
            {
                var selectedItem = this.mainGridView.SelectedItem as InternalObjectModel;
                // Deleting is skipped when RoomDirector refuses it; otherwise references are
                // removed before the item.
                if (RoomDirector.Instance.IsObjectAllowedToDelete(selectedItem.Id))
                {
                    RoomDirector.Instance.DeleteObjectReferences(selectedItem.Id);
                    RoomDirector.Instance.InternalObjectViewModel.DeleteItem(selectedItem);
                }
            }
        }

        private void MainGridView_DataLoaded(object sender, System.EventArgs e)
        {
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
        /// Awaits SendTestCommandAsync for the selected InternalObjectModel; nothing is sent when
        /// no row, or a row of another type, is selected.
        /// </summary>
        private async void SetValueButton_Click(object sender, RoutedEventArgs e)
        {
            var selectedItem = this.mainGridView.SelectedItem as InternalObjectModel;
            if (selectedItem != null)
            {
                await selectedItem.SendTestCommandAsync();
            }
        }
    }
}
