/*
 * Code-behind for the quick-controls list; unlike the microphone view, it reaches its view model
 * through RoomDirector.Instance rather than DataContext.
 */
using Calvavio.ErcDesigner.DataModels;

using System.Windows;
using System.Windows.Controls;

namespace Calvavio.ErcDesigner;

public partial class QuickControlsViewer : UserControl
{
    public QuickControlsViewer()
    {
        InitializeComponent();
    }

    private void NewButton_Click(object sender, RoutedEventArgs e)
    {
        var item = RoomDirector.Instance.QuickControlViewModel.NewItem();
        // Makes the new row current and brings it into view.
        quickControlsGrid.CurrentItem = item;
        quickControlsGrid.ScrollIntoView(item);
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        RoomDirector.Instance.QuickControlViewModel.DeleteItem(RoomDirector.Instance.QuickControlViewModel.SelectedItem);
    }

    private void QuickControlsGrid_DataLoaded(object sender, System.EventArgs e)
    {
        // Once the grid has loaded, the first row is selected only if nothing is selected yet; a
        // first row that is not a QuickControlModel gives null.
        if (RoomDirector.Instance.QuickControlViewModel.SelectedItem == null && quickControlsGrid.HasItems)
        {
            RoomDirector.Instance.QuickControlViewModel.SelectedItem = quickControlsGrid.Items[0] as QuickControlModel; 
        }
    }
}
