using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.ViewModels;
using Telerik.Windows.Controls.Diagrams;
using Telerik.Windows.Diagrams.Core;
using Telerik.Windows.DragDrop;

namespace Calvavio.ErcDesigner.UserControls
{
    /// <summary>
    /// Interaction logic for SwitchesView.xaml
    /// </summary>
    public partial class SwitchesView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Constructor of the SwitchesView class.
        /// </summary>
        public SwitchesView()
        {
            InitializeComponent();

            // Keeps a switch selected when the items change.
            switchGridView.Items.CollectionChanged += SwitchItems_CollectionChanged;
        }

        /// <summary>
        /// Gets the selected logic component model.
        /// </summary>
        public LogicComponentModel SelectedLogicComponent => switchGridView.SelectedItem as LogicComponentModel;

        /// <summary>
        /// Selects the given component in the grid and scrolls it into view.
        /// </summary>
        internal void SelectComponent(LogicComponentModel component)
        {
            switchGridView.SelectedItem = component;
            switchGridView.ScrollIntoView(component);
        }

        /// <summary>
        /// Gets the logic component view model instance.
        /// </summary>
        private LogicComponentViewModel Model => DataContext as LogicComponentViewModel;

        private void SwitchItems_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // When nothing is selected, the first switch is selected.
            if (switchGridView.SelectedItem == null && switchGridView.Items.Count > 0)
            {
                switchGridView.SelectedItem = switchGridView.Items[0];
            }
        }

        private void SwitchGridView_SelectionChanged(object sender, SelectionChangeEventArgs e)
        {
            Model.CurrentLogicComponent = SelectedLogicComponent;
        }

        /// <summary>
        /// Button New is clicked. Adds a new logic component.
        /// The created item is selected and scrolled into view.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void NewButton_Click(object sender, RoutedEventArgs e)
        {
            Model?.AddLogicComponent();

            if (Model?.CurrentLogicComponent is { } created)
            {
                switchGridView.SelectedItem = created;
                switchGridView.ScrollIntoView(created);
            }
        }

        /// <summary>
        /// Button Delete is clicked. Deletes the selected switch.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedLogicComponent == null)
            {
                return;
            }

            Model.CurrentLogicComponent = SelectedLogicComponent;
            Model.DeleteCurrentLogicComponent();
            SelectFirstItem();
        }

        /// <summary>
        /// After the selected item was deleted, selects the first remaining switch.
        /// </summary>
        private void SelectFirstItem()
        {
            switchGridView.SelectedItem = switchGridView.Items.Count > 0 ? switchGridView.Items[0] : null;
        }
    }
}
