/*
 * Code-behind for a quick-controls grid that passes creation, deletion and selection to the view
 * model shared through RoomDirector.Instance, so the grid and that view model hold one selection.
 */
using Calvavio.ErcDesigner.DataModels;
using System;
using System.Windows;
using Telerik.Windows.Controls.GridView;

namespace Calvavio.ErcDesigner
{
    /// <summary>
    /// Interaction logic for QuickControlsViewer.xaml
    /// </summary>
    public partial class QuickControlsViewer
    {
        public QuickControlsViewer()
        {
            InitializeComponent();
        }

        private void NewButton_Click(object sender, RoutedEventArgs e)
        {
            QuickControlModel model = RoomDirector.Instance.QuickControlViewModel.NewItem();

            // Making the new item current and scrolling to it brings the added row into view.
            quickControlsGrid.CurrentItem = model;
            quickControlsGrid.ScrollIntoView(model);
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            RoomDirector.Instance.QuickControlViewModel.DeleteItem(RoomDirector.Instance.QuickControlViewModel.SelectedItem);
        }

        private void QuickControlsGrid_DataLoaded(object sender, EventArgs e)
        {
            // Selects the first row only when nothing is selected, so an existing selection
            // survives reloads.
            if (RoomDirector.Instance.QuickControlViewModel.SelectedItem == null && quickControlsGrid.HasItems)
            {
                RoomDirector.Instance.QuickControlViewModel.SelectedItem = quickControlsGrid.Items[0] as QuickControlModel;
            }
        }
    }
}
