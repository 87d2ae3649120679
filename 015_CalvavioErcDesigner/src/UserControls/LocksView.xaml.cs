/*
 * Code-behind for a grid of logic components that keeps the grid's selection and the view model's
 * CurrentLogicComponent in step. Selection changes in the grid flow to the view model. After adds,
 * deletes or item changes, the grid is reselected so that a row stays selected while any exist.
 */
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.ViewModels;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;

namespace Calvavio.ErcDesigner.UserControls;

public partial class LocksView : UserControl
{
    public LocksView()
    {
        InitializeComponent();
        // Auto-selects the first row when rows appear and nothing is selected.
        lockGridView.Items.CollectionChanged += LockItems_CollectionChanged;
    }

    public LogicComponentModel? SelectedLogicComponent
        => lockGridView.SelectedItem as LogicComponentModel;

    internal void SelectComponent(LogicComponentModel component)
    {
        lockGridView.SelectedItem = component;
        lockGridView.ScrollIntoView(component);
    }

    private LogicComponentViewModel? Model => DataContext as LogicComponentViewModel;

    private void LockItems_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (lockGridView.SelectedItem == null && lockGridView.Items.Count > 0)
        {
            lockGridView.SelectedItem = lockGridView.Items[0];
        }
    }

    private void LockGridView_SelectionChanged(object sender, Telerik.Windows.Controls.SelectionChangeEventArgs e)
    {
        // Assumes DataContext is a LogicComponentViewModel; a cleared selection sets the current
        // component to null.
        Model!.CurrentLogicComponent = SelectedLogicComponent;
    }

    private void NewButton_Click(object sender, RoutedEventArgs e)
    {
        Model?.AddLogicComponent();

        // Follows whatever the view model made current after the add.
        if (Model?.CurrentLogicComponent != null)
        {
            lockGridView.SelectedItem = Model.CurrentLogicComponent;
            lockGridView.ScrollIntoView(Model.CurrentLogicComponent);
        }
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedLogicComponent == null) return;

        // Syncs current first so the deletion targets the row shown as selected.
        Model!.CurrentLogicComponent = SelectedLogicComponent;
        Model.DeleteCurrentLogicComponent();

        SelectFirstItem();
    }

    private void SelectFirstItem()
    {
        // An empty grid clears the selection, which through SelectionChanged sets the current
        // component to null.
        lockGridView.SelectedItem = lockGridView.Items.Count > 0 ? lockGridView.Items[0] : null;
    }
}
