/*
 * Code-behind for a light editor that acts on the row selected in mainGridView, passing the work
 * to RoomDirector and its LightViewModel. Creating a light fills a CreateLightViewModel with a
 * generated id and shows it in a modal dialog. Only when the dialog is confirmed is the light
 * built from what the dialog leaves in that model. Deleting first asks RoomDirector for
 * permission, then removes the object's references before the item itself. The other handlers
 * forward to methods on the selected LightModel or on its device channel.
 */
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.EditorDialogs;
using Calvavio.ErcDesigner.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows.Controls.GridView;

namespace Calvavio.ErcDesigner
{
    public partial class LightViewer : UserControl
    {
        public LightViewer()
        {
            // Loads the XAML, which creates mainGridView and wires the handlers below to it.
            InitializeComponent();
        }
        private void BtnNew_Click(object sender, RoutedEventArgs e)
        {
            // The dialog shares this instance, so its ObjectId and SelectedItem are read back from
            // the same object once the dialog closes.
            var objectModel = new CreateLightViewModel()
            {
                ObjectId = RoomDirector.Instance.CreateNewObjectId("Light")
            };
            // With the main window as Owner, the dialog stays in front of it while modal.
            var dlg = new CreateLightDialog(objectModel)
            {
                Owner = Application.Current.MainWindow
            };

            // ShowDialog returns bool?, so both false and null count as a cancel and create
            // nothing.
            if (dlg.ShowDialog() == true)
            {
                // The light returned by NewItem becomes the selection, so the detail controls
                // switch to it straight away.
                mainGridView.SelectedItem = RoomDirector.Instance.LightViewModel.NewItem(objectModel.SelectedItem.Item, objectModel.ObjectId);
                // CurrentItem and ScrollIntoView together focus the new row and make it visible,
                // even when it lands outside the visible part of the grid.
                mainGridView.CurrentItem = mainGridView.SelectedItem;
                mainGridView.ScrollIntoView(mainGridView.SelectedItem);
            }
        }
        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (mainGridView.SelectedItem != null)
            {
                var objectModel = mainGridView.SelectedItem as LightModel;
                // If deletion is refused, nothing is changed.
                if (RoomDirector.Instance.IsObjectAllowedToDelete(objectModel.Id) == true)
                {
                    // References are cleared while the object still exists; only then is it
                    // removed from the view model.
                    RoomDirector.Instance.DeleteObjectReferences(objectModel.Id);
                    RoomDirector.Instance.LightViewModel.DeleteItem(objectModel);
                }
            }
        }
        /// <summary>
        /// After the grid loads with no selection, the first row is selected. An empty grid stays
        /// unselected, and the handlers below then do nothing.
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
        private void BtnRenameObjectId_Click(object sender, RoutedEventArgs e)
        {
            // The as cast yields null when nothing is selected, and that null goes to RenameObject
            // as it stands.
            RoomDirector.Instance.RenameObject(mainGridView.SelectedItem as ObjectModel);
        }
        private void ChannelComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var comboBox = sender as Telerik.Windows.Controls.RadComboBox;
            // The channel is assigned only when the user picks it from the open drop-down.
            // Selection changes made while the list is closed are ignored.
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
        /// <summary>
        /// This handler and the three below each forward one start or reset value operation to the
        /// selected light.
        /// </summary>
        private void SetStartValueButton_Click(object sender, RoutedEventArgs e)
        {
            if (mainGridView.SelectedItem != null)
            {
                (mainGridView.SelectedItem as LightModel).SetStartValue();
            }
        }
        private void ClearStartValueButton_Click(object sender, RoutedEventArgs e)
        {
            if (mainGridView.SelectedItem != null)
            {
                (mainGridView.SelectedItem as LightModel).ClearStartValue();
            }
        }
        private void SetResetValueButton_Click(object sender, RoutedEventArgs e)
        {
            if (mainGridView.SelectedItem != null)
            {
                (mainGridView.SelectedItem as LightModel).SetResetValue();
            }
        }
        private void ClearResetValueButton_Click(object sender, RoutedEventArgs e)
        {
            if (mainGridView.SelectedItem != null)
            {
                (mainGridView.SelectedItem as LightModel).ClearResetValue();
            }
        }
        /// <summary>
        /// Pressing on the reset colour area applies the stored reset value. It fires on
        /// mouse-down, not on a completed click.
        /// </summary>
        private void ResetColor_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (mainGridView.SelectedItem != null)
            {
                (mainGridView.SelectedItem as LightModel).UseResetValue();
            }
        }
        private void StartColor_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (mainGridView.SelectedItem != null)
            {
                (mainGridView.SelectedItem as LightModel).UseStartValue();
            }
        }
    }
}
