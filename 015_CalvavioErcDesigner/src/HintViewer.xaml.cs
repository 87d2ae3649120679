/*
 * Drives the hint editor. New and Delete go through the shared HintViewModel, and each row's Test
 * button sends its hint to the live room through ConnectionService. The clear buttons set the
 * room-wide hint media file names to null. When the grid loads, the first row becomes the
 * selection if nothing is selected yet.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Calvavio.ErcDesigner.CoreConnection;
using Calvavio.ErcDesigner.DataModels;
using Telerik.Windows.Controls;

namespace Calvavio.ErcDesigner
{
    public partial class HintViewer : UserControl
    {
        public HintViewer()
        {
            InitializeComponent();
            // Both text boxes get the same numeric input handling from NumericTextInput.
            Calvavio.ErcDesigner.Helpers.NumericTextInput.Attach(hintVolumePercentageTextBox, hintDurationSecondsTextBox);
        }

        private void BtnNew_Click(object sender, RoutedEventArgs e)
        {
            var newItem = RoomDirector.Instance.HintViewModel.NewItem();
            // Setting the current item before scrolling leaves the new row both current and
            // visible.
            mainGridView.CurrentItem = newItem;
            mainGridView.ScrollIntoView(newItem);
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            RoomDirector.Instance.HintViewModel.DeleteItem(RoomDirector.Instance.HintViewModel.SelectedItem);
        }

        private void MainGridView_DataLoaded(object sender, EventArgs e)
        {
            // An existing selection is kept, and an empty grid leaves the selection null.
            if ((RoomDirector.Instance.HintViewModel.SelectedItem == null) && mainGridView.HasItems)
            {
                // If the first row is not a HintModel, the as cast stores null.
                RoomDirector.Instance.HintViewModel.SelectedItem = mainGridView.Items[0] as HintModel;
            }
        }

        private async void BtnTest_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag is bound to its row's data item. Clicks whose Tag is not a
            // HintModel do nothing.
            var hintModel = (sender as RadButton)?.Tag as HintModel;
            if (hintModel is not null)
            {
                await ConnectionService.Instance.ShowHint(hintModel);
            }
        }

        private void BtnClearHintVideo_Click(object sender, RoutedEventArgs e)
        {
            // The media file names live on RoomSettingsViewModel rather than on any HintModel, so
            // clearing applies room-wide.
            RoomDirector.Instance.RoomSettingsViewModel.VideoFileName = null;
        }

        private void BtnClearHintImage_Click(object sender, RoutedEventArgs e)
        {
            RoomDirector.Instance.RoomSettingsViewModel.ImageFileName = null;
        }

        private void BtnClearHintAudio_Click(object sender, RoutedEventArgs e)
        {
            RoomDirector.Instance.RoomSettingsViewModel.AudioFileName = null;
        }
    }
}
