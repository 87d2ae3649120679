/*
 * Shows the puzzle, action and experience tiles of the room (RoomViewModel.InteractiveTaskList).
 */
using System.Windows.Controls;
using System.Windows.Data;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcGameHost.Models;

namespace Calvavio.ErcGameHost;

public partial class VisualTaskPanel : UserControl
{
    public VisualTaskPanel()
    {
        InitializeComponent();
        if (System.ComponentModel.DesignerProperties.GetIsInDesignMode(this))
            return;
        tiles.ItemsSource = new ListCollectionView(RoomManager.Instance.Model.InteractiveTaskList)
        {
            Filter = item => item is TaskModel task && task.PresentationType is not (PresentationType.Trigger or PresentationType.Lock or PresentationType.Switch)
        };
    }
}
