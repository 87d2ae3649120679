/*
 * Lists the logic components in a grid and keeps the grid's selection in step with the view
 * model's CurrentLogicComponent. When rows appear and none is selected, the first row is selected.
 * Adding and deleting go through the view model, and the grid selection is updated afterwards.
 */
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.ViewModels;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace Calvavio.ErcDesigner.UserControls;

/// <summary>
/// A view displaying the trigger list of a <see cref="LogicComponentModel"/>
/// </summary>
public partial class TriggersView : UserControl
{
    // Initialization
    public TriggersView()
    {
        InitializeComponent();
        // Watching the grid's items lets the first row be selected automatically whenever rows are
        // added to an unselected grid.
        operationGridView.Items.CollectionChanged += TriggerItems_CollectionChanged;
    }

    // Public accessors
    public LogicComponentModel? SelectedLogicComponent
    {
        get => operationGridView.SelectedItem as LogicComponentModel;
    }

    // Public methods
    internal void SelectComponent(LogicComponentModel component)
    {
        operationGridView.SelectedItem = component;
        operationGridView.ScrollIntoView(component);
    }

    // Helper accessors
    private LogicComponentViewModel? Model
    {
        get => DataContext as LogicComponentViewModel;
    }

    //
    // Event handlers
    //
    private void TriggerItems_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Select first item if none selected
        if (operationGridView.SelectedItem == null && operationGridView.Items.Count > 0)
        {
            // For example, when the list goes from empty to one component, that component becomes
            // selected.
            operationGridView.SelectedItem = operationGridView.Items[0];
        }
    }
    private void TriggerGridView_SelectionChanged(object? sender, SelectionChangeEventArgs e)
    {
        // A null selection clears the current component. The null-forgiving operator assumes a
        // LogicComponentViewModel is the data context.
        Model!.CurrentLogicComponent = SelectedLogicComponent;
    }
    private void NewButton_Click(object? sender, RoutedEventArgs e)
    {
        Model?.AddLogicComponent();

        // The added component is selected and scrolled into view only if the view model made it
        // current.
        if (Model?.CurrentLogicComponent != null)
        {
            operationGridView.SelectedItem = Model.CurrentLogicComponent;
            operationGridView.ScrollIntoView(Model.CurrentLogicComponent);
        }
    }

    private void DeleteButton_Click(object? sender, RoutedEventArgs e)
    {
        if (SelectedLogicComponent == null)
        {
            return;
        }
        // The grid's selection is made current first because deletion acts on the current
        // component.
        Model!.CurrentLogicComponent = SelectedLogicComponent;
        Model.DeleteCurrentLogicComponent();
        SelectFirstItem();
    }

    private void SelectFirstItem()
    {
        // After a deletion, the first remaining row is selected, or nothing if the list is empty.
        operationGridView.SelectedItem = operationGridView.Items.Count > 0 ? operationGridView.Items[0] : null;
    }
}
