/*
 * Code-behind for a hint grid that works through the shared RoomDirector.Instance.HintViewModel:
 * new adds an item and makes it the grid's current row, delete removes the selected item, and a
 * row's test button sends its hint to ConnectionService.ShowHint.
 */
using System.Windows;
using Calvavio.ErcDesigner.CoreConnection;
using Calvavio.ErcDesigner.DataModels;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace Calvavio.ErcDesigner;

public partial class HintViewer
{
    public HintViewer()
    {
        InitializeComponent();
    }

    private void BtnNew_Click(object sender, RoutedEventArgs e)
    {
        HintModel? newEntry = RoomDirector.Instance.HintViewModel.NewItem();
        mainGridView.CurrentItem = newEntry;
        mainGridView.ScrollIntoView(newEntry);
    }

    private void BtnDelete_Click(object sender, RoutedEventArgs e)
    {
        RoomDirector.Instance.HintViewModel.DeleteItem(RoomDirector.Instance.HintViewModel.SelectedItem);
    }

    private void MainGridView_DataLoaded(object? sender, EventArgs e)
    {
        // After each load, an empty selection falls back to the first row, or null if that row is
        // not a HintModel.
        if (RoomDirector.Instance.HintViewModel.SelectedItem == null && mainGridView.HasItems)
            RoomDirector.Instance.HintViewModel.SelectedItem = mainGridView.Items[0] as HintModel;
    }

    private async void BtnTest_Click(object sender, RoutedEventArgs e)
    {
        // The hint is read from the clicked button's Tag, and any other Tag value skips the call.
        HintModel? selectedItem = ((RadButton)sender).Tag as HintModel;
        if (selectedItem != null)
            await ConnectionService.Instance.ShowHint(selectedItem);
    }
}
