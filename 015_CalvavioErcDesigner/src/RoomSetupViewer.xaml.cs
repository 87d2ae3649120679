/*
 * Hosts the room setup workspace: a docked group of resource panes and one properties pane whose
 * overlapping child views are shown one at a time. Selection, focus and activation events from the
 * docking control all lead into SetActiveResourcePane. It records the current resource pane,
 * raises NavigationPaneChanged on a real change, and decides which properties view is visible. The
 * DMX scene library is told whether its workspace is active on both visibility and pane changes.
 * Requests bubbling up from child views are either re-raised here or answered by opening a pane.
 */
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Docking;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Calvavio.ErcDesigner;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.UserControls.PropertiesViews;
using Calvavio.ErcDesigner.Helpers;

namespace Calvavio.ErcDesigner
{
    /// <summary>
    /// Interaction logic for RoomSetupViewer.xaml
    /// </summary>
    public partial class RoomSetupViewer : UserControl
    {
        /// <summary>
        /// Bubbling routed event, so an ancestor can open the details of a logic component without
        /// a reference to this control.
        /// </summary>
        public static readonly RoutedEvent OpenLogicDetailsRequestedEvent = EventManager.RegisterRoutedEvent(
            nameof(OpenLogicDetailsRequested), RoutingStrategy.Bubble,
            typeof(RoutedPropertyChangedEventHandler<LogicComponentModel>), typeof(RoomSetupViewer));

        public event RoutedPropertyChangedEventHandler<LogicComponentModel> OpenLogicDetailsRequested
        {
            add { AddHandler(OpenLogicDetailsRequestedEvent, value); }
            remove { RemoveHandler(OpenLogicDetailsRequestedEvent, value); }
        }

        private readonly DockingWorkspaceWindowManager _workspaceWindowManager;
        /// <summary>
        /// Last resource pane made current. It stays put when a non-resource pane such as the
        /// properties pane gets focus, so the properties view keeps matching the navigation pane.
        /// </summary>
        private RadPane _activeResourcePane;

        /// <summary>
        /// Stops the child's event here and raises this control's own event with the same component
        /// and a null old value, so outer handlers see it come from this control.
        /// </summary>
        private void HierarchyProperties_OpenDetailsRequested(object sender,
            RoutedPropertyChangedEventArgs<LogicComponentModel> e)
        {
            e.Handled = true;
            RaiseEvent(new RoutedPropertyChangedEventArgs<LogicComponentModel>(null, e.NewValue,
                OpenLogicDetailsRequestedEvent));
        }

        /// <summary>
        /// Unhides, selects and focuses the tag library pane. It then adds the requested tag unless
        /// the value is null, empty or a single dash.
        /// </summary>
        private void TagLibrary_OpenRequested(object sender, RoutedPropertyChangedEventArgs<string> e)
        {
            e.Handled = true;
            tagLibraryPane.IsHidden = false;
            tagLibraryPane.IsSelected = true;
            tagLibraryPane.Focus();
            SetActiveResourcePane(tagLibraryPane);

            if (!string.IsNullOrEmpty(e.NewValue) && e.NewValue != "-")
            {
                tagLibraryViewer.AddTag(e.NewValue);
            }
        }

        /// <summary>
        /// Opens the assignment dialog for the emergency list named by the button's Tag and stores
        /// the accepted ids in the room settings.
        /// </summary>
        private void EditEmergencyAssignments_Click(object sender, RoutedEventArgs e)
        {
            var director = RoomDirector.Instance;
            var settings = director.RoomSettingsViewModel;
            if (director.CurrentRoom == null || !director.ProjectContentEditingEnabled)
            {
                return;
            }

            var tag = (string)((FrameworkElement)sender).Tag;
            var (title, label, candidates, assigned) = tag switch
            {
                "Lights" => ("Emergency Lights Switch", "outputs", director.OutputViewModel.ItemCollection.Cast<ObjectModel>(), settings.EmergencyLightOutputs),
                "Locks" => ("Emergency Lock Override Switch", "locks", director.LogicComponentViewModel.LockCollection, settings.EmergencyUnlockLocks),
                "Players" => ("Audio Mute Override Switch", "players", director.ExternalObjectViewModel.ItemCollection.Where(item => item.ObjectType == ErcBasics.Types.SmartObjectType.AudioPlayer && item.DeviceChannel?.Device?.DeviceType == ErcPrimitives.Types.DeviceType.CalvavioAudioBox), settings.AudioMuteExcludedPlayers),
                "RoomButtons" => ("Room Emergency Buttons", "inputs", director.InputViewModel.ItemCollection, settings.RoomEmergencyButtons.InputIds),
                _ => ("Game Host Emergency Buttons", "inputs", director.InputViewModel.ItemCollection, settings.HostEmergencyButtons.InputIds),
            };
            var dialog = new EditorDialogs.EditEmergencyAssignmentsDialog(title, label, director.RoomOverviewViewModel, candidates, assigned)
            {
                Owner = Application.Current.MainWindow
            };
            dialog.ShowDialog();
            if (dialog.AcceptedIds is not { } ids)
            {
                return;
            }

            switch (tag)
            {
                case "Lights": settings.EmergencyLightOutputs = ids; break;
                case "Locks": settings.EmergencyUnlockLocks = ids; break;
                case "Players": settings.AudioMuteExcludedPlayers = ids; break;
                case "RoomButtons": settings.SetEmergencyButtonInputs(false, ids); break;
                default: settings.SetEmergencyButtonInputs(true, ids); break;
            }
        }

        internal RadPane NavigationPane => _activeResourcePane;
        internal event System.EventHandler NavigationPaneChanged;

        /// <summary>
        /// Panes outside the resource group are ignored, so callers cannot make the properties or
        /// assistant pane the navigation pane.
        /// </summary>
        internal void SelectNavigationPane(RadPane pane)
        {
            if (!IsResourcePane(pane))
            {
                return;
            }

            pane.IsSelected = true;
            pane.Focus();
            SetActiveResourcePane(pane);
        }

        public RoomSetupViewer()
        {
            InitializeComponent();
            _workspaceWindowManager = new DockingWorkspaceWindowManager(roomSetupDocking);

            // Preview requests from the DMX properties view go straight to the scene library,
            // which plays or stops the preview.
            dmxSceneProperties.PreviewRequested += dmxSceneLibraryViewer.PreviewLight;
            dmxSceneProperties.PreviewCleared += dmxSceneLibraryViewer.StopPreviewLight;
        }

        public void SelectDefaultPane()
        {
            // Set device view as default.
            devicePane.IsHidden = false;
            devicePane.IsSelected = true;
            SetActiveResourcePane(devicePane);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            _workspaceWindowManager.SetWorkspaceActive(IsVisible);

            // The device pane is chosen only when the group has no selection, so a pane selected
            // earlier is kept.
            if (resourcePaneGroup.SelectedItem == null)
            {
                SelectDefaultPane();
            }
            // Uses the docking control's active pane when it is a resource pane, and otherwise the
            // group's selected pane.
            SetActiveResourcePane(IsResourcePane(roomSetupDocking.ActivePane)
                ? roomSetupDocking.ActivePane
                : resourcePaneGroup.SelectedItem as RadPane);
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            _workspaceWindowManager?.SetWorkspaceActive(IsVisible);
            // Recomputed on visibility changes, because the scene workspace is active only while
            // this control is visible and the DMX pane is current.
            UpdateSceneWorkspace();
        }

        private void RoomSetupDocking_ActivePaneChanged(object sender, ActivePangeChangedEventArgs e)
        {
            // Any pane may arrive here; SetActiveResourcePane filters out the non-resource ones.
            SetActiveResourcePane((sender as RadDocking)?.ActivePane);
        }

        private void ResourcePaneGroup_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only added items are handled, since the newly selected pane replaces the one
            // removed.
            foreach (var addedItem in e.AddedItems)
            {
                if (addedItem is RadPane pane && IsResourcePane(pane))
                {
                    SetActiveResourcePane(pane);
                }
            }
        }

        /// <summary>
        /// The view updates below run even when the pane is unchanged or rejected, so calling this
        /// again re-syncs the properties pane. NavigationPaneChanged fires only on an actual
        /// change.
        /// </summary>
        private void SetActiveResourcePane(RadPane pane)
        {
            if (IsResourcePane(pane) && !ReferenceEquals(pane, _activeResourcePane))
            {
                _activeResourcePane = pane;
                NavigationPaneChanged?.Invoke(this, System.EventArgs.Empty);
            }

            // Skips the view updates if the properties view has not been created yet.
            if (deviceChannelPropertiesView == null)
            {
                return;
            }

            // The four views share one Grid, so at most one is visible; the tag and emergency
            // light panes show none of them.
            deviceChannelPropertiesView.Visibility = ReferenceEquals(_activeResourcePane, devicePane)
                ? Visibility.Visible
                : Visibility.Collapsed;
            hierarchyPropertiesContent.Visibility = ReferenceEquals(_activeResourcePane, hierarchyPane)
                ? Visibility.Visible
                : Visibility.Collapsed;
            flatPropertiesContent.Visibility = ReferenceEquals(_activeResourcePane, technicalPane)
                ? Visibility.Visible
                : Visibility.Collapsed;
            dmxSceneProperties.Visibility = ReferenceEquals(_activeResourcePane, dmxSceneLibraryPane)
                ? Visibility.Visible
                : Visibility.Collapsed;
            // The scene library's targets are refreshed every time its pane is confirmed as
            // current, not only when it first becomes current.
            if (ReferenceEquals(_activeResourcePane, dmxSceneLibraryPane))
            {
                dmxSceneLibraryViewer.RefreshTargets();
            }
            UpdateSceneWorkspace();
            // Each overview restores its own selection when its pane becomes current.
            if (ReferenceEquals(_activeResourcePane, hierarchyPane))
            {
                roomOverviewViewer.RestoreSelection();
            }
            if (ReferenceEquals(_activeResourcePane, technicalPane))
            {
                flatObjectViewer.RestoreSelection();
            }
        }

        private void UpdateSceneWorkspace()
        {
            dmxSceneLibraryViewer?.SetWorkspaceActive(IsVisible && ReferenceEquals(_activeResourcePane, dmxSceneLibraryPane));
        }

        /// <summary>
        /// Identity checks against the six named resource panes; null and panes in the properties
        /// group give false.
        /// </summary>
        private bool IsResourcePane(RadPane pane)
        {
            return pane != null
                   && (ReferenceEquals(pane, devicePane) || ReferenceEquals(pane, technicalPane) || ReferenceEquals(pane, hierarchyPane) || ReferenceEquals(pane, tagLibraryPane) || ReferenceEquals(pane, emergencyAndOverrideLightsPane) || ReferenceEquals(pane, dmxSceneLibraryPane));
        }
    }
}
