/*
 * Code-behind for a DMX group grid: the new button asks ObjectManagement.ShowNew for an item and
 * scrolls the grid to it, and the delete button passes the shared RoomDirector's selected DMX
 * group to ObjectManagement.Delete.
 */
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.Services;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace Calvavio.ErcDesigner;

public partial class DmxGroupViewer
{
    public DmxGroupViewer()
    {
        InitializeComponent();
    }

    private void NewButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var Model = ObjectManagement.ShowNew(this);
        // A null result from ShowNew skips the scroll.
        if (Model != null)
            dmxGroupGrid.ScrollIntoViewAsync(Model, null);
    }


    private void DeleteButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        ObjectManagement.Delete(RoomDirector.Instance, RoomDirector.Instance.DmxGroupViewModel.SelectedItem);
    }
}
