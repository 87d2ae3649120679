/*
 * Tracks which of four resource panes (device, technical, hierarchy and tag library) in the room
 * setup docking layout is the active navigation pane, and shows only the properties view that
 * matches it. Docking activation, group selection, loading and explicit requests all go through
 * SetActiveResourcePane. That method stores the pane in _activeResourcePane, raises
 * NavigationPaneChanged when the pane changes, and toggles the three properties views. A workspace
 * window manager built over the docking control is switched on and off with the control's
 * visibility. Open-details requests from the hierarchy properties are raised again from this
 * control as the bubbling OpenLogicDetailsRequested event.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Helpers;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Docking;

namespace Calvavio.ErcDesigner
{
    /// <summary>
    /// Interaction logic for RoomSetupViewer.xaml
    /// </summary>
    public partial class RoomSetupViewer : UserControl
    {
        /// <summary>
        /// Bubbles up the tree, so ancestors can handle it through AddHandler or through the CLR
        /// event below; the payload is the logic component whose details should open.
        /// </summary>
        public static readonly RoutedEvent OpenLogicDetailsRequestedEvent = EventManager.RegisterRoutedEvent(
            "OpenLogicDetailsRequested",
            RoutingStrategy.Bubble,
            typeof(RoutedPropertyChangedEventHandler<LogicComponentModel>),
            typeof(RoomSetupViewer));

        private readonly DockingWorkspaceWindowManager _workspaceWindowManager;

        public event RoutedPropertyChangedEventHandler<LogicComponentModel>? OpenLogicDetailsRequested
        {
            add => AddHandler(OpenLogicDetailsRequestedEvent, value);
            remove => RemoveHandler(OpenLogicDetailsRequestedEvent, value);
        }

        private void HierarchyProperties_OpenDetailsRequested(object sender, RoutedPropertyChangedEventArgs<LogicComponentModel> e)
        {
            // Marking the inner event handled stops it from bubbling further, so ancestors see
            // only the event raised on the next line.
            e.Handled = true;
            // The old value is passed as null; e.NewValue carries the component to open.
            RaiseEvent(new RoutedPropertyChangedEventArgs<LogicComponentModel>(null!, e.NewValue, OpenLogicDetailsRequestedEvent));
        }
        private void TagLibrary_OpenRequested(object sender, RoutedPropertyChangedEventArgs<string?> e)
        {
            e.Handled = true;
            // Unhides, selects and focuses the tag library pane before making it active, so the
            // pane shows even if it was hidden.
            tagLibraryPane.IsHidden = false;
            tagLibraryPane.IsSelected = true;
            tagLibraryPane.Focus();
            SetActiveResourcePane(tagLibraryPane);

            // A null, empty or "-" value only opens the pane; any other string is also added as a
            // tag in the library viewer.
            if (!string.IsNullOrEmpty(e.NewValue) && e.NewValue != "-")
            {
                tagLibraryViewer.AddTag(e.NewValue);
            }
        }

        /// <summary>
        /// Null until a resource pane has been made active.
        /// </summary>
        internal RadPane? NavigationPane => _activeResourcePane;

        internal event EventHandler? NavigationPaneChanged;

        internal void SelectNavigationPane(RadPane pane)
        {
            // Any pane that is not one of the four resource panes is ignored.
            if (!IsResourcePane(pane))
                return;

            pane.IsSelected = true;
            pane.Focus();
            SetActiveResourcePane(pane);
        }

        public RoomSetupViewer()
        {
            InitializeComponent();
            // Must follow InitializeComponent, because roomSetupDocking is created from the XAML.
            _workspaceWindowManager = new DockingWorkspaceWindowManager(roomSetupDocking);
        }

        public void SelectDefaultPane()
        {
            devicePane.IsHidden = false;
            devicePane.IsSelected = true;
            SetActiveResourcePane(devicePane);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            _workspaceWindowManager.SetWorkspaceActive(IsVisible);

            // Select a default pane if none is selected
            if (resourcePaneGroup.SelectedItem == null)
                SelectDefaultPane();

            // Prefers the docking control's active pane when it is a resource pane, and otherwise
            // falls back to the group's selected item; a null or non-resource value leaves the
            // active pane as it was.
            SetActiveResourcePane(IsResourcePane(roomSetupDocking.ActivePane)
                ? roomSetupDocking.ActivePane
                : resourcePaneGroup.SelectedItem as RadPane);
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The null-conditional guards the case where the manager has not been assigned yet.
            _workspaceWindowManager?.SetWorkspaceActive(IsVisible);
        }

        private void RoomSetupDocking_ActivePaneChanged(object sender, ActivePangeChangedEventArgs e)
        {
            SetActiveResourcePane((sender as RadDocking)?.ActivePane);
        }

        private void ResourcePaneGroup_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only added RadPane items that are resource panes count; if several are added, the
            // last one ends up active.
            foreach (var item in e.AddedItems.OfType<RadPane>())
            {
                if (!IsResourcePane(item))
                    continue;

                SetActiveResourcePane(item);
            }
        }

        private RadPane? _activeResourcePane;

        /// <summary>
        /// A null, non-resource or unchanged pane causes no state change and no event, but the
        /// visibility updates below still run; for example, activating a tool pane keeps the
        /// previous resource pane and its view.
        /// </summary>
        private void SetActiveResourcePane(RadPane? pane)
        {
            if (IsResourcePane(pane) && !ReferenceEquals(pane, _activeResourcePane))
            {
                _activeResourcePane = pane;
                NavigationPaneChanged?.Invoke(this, EventArgs.Empty);
            }

            // deviceChannelPropertiesView is the only field checked before the named XAML elements
            // are used.
            if (deviceChannelPropertiesView == null)
                return;

            // At most one of the three views is visible; when the tag library pane is active, all
            // three are collapsed.
            deviceChannelPropertiesView.Visibility = ReferenceEquals(_activeResourcePane, devicePane)
                ? Visibility.Visible
                : Visibility.Collapsed;
            hierarchyPropertiesContent.Visibility = ReferenceEquals(_activeResourcePane, hierarchyPane)
                ? Visibility.Visible
                : Visibility.Collapsed;
            flatPropertiesContent.Visibility = ReferenceEquals(_activeResourcePane, technicalPane)
                ? Visibility.Visible
                : Visibility.Collapsed;

            // Selection is restored on every call while this pane is active, even when the pane
            // did not change.
            if (ReferenceEquals(_activeResourcePane, hierarchyPane))
                roomOverviewViewer.RestoreSelection();
            if (ReferenceEquals(_activeResourcePane, technicalPane))
                flatObjectViewer.RestoreSelection();
        }

        private bool IsResourcePane(RadPane? pane)
        {
            // Compares by reference, so only these exact four pane instances count.
            return pane != null &&
                   (ReferenceEquals(pane, devicePane) ||
                    ReferenceEquals(pane, technicalPane) ||
                    ReferenceEquals(pane, hierarchyPane) ||
                    ReferenceEquals(pane, tagLibraryPane));
        }
    }
}
