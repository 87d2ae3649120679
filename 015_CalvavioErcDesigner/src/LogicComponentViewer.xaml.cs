/*
 * Hosts the docked panes for logic components: the logic diagram, locks, switches, triggers, hints
 * and quick controls views, two editor panes (command list and script), a properties pane and a
 * task control pane. Selecting a view pane writes CurrentView and CurrentLogicComponent to the
 * LogicComponentViewModel. Model property changes select panes in return. The last accepted
 * navigation pane decides what the properties pane shows and how wide it is: component properties,
 * effect sequence properties or the script function builder. Room-wide settings pick the default
 * pane and show or hide the task control pane. Pane selection handlers are attached at
 * construction and on Loaded, and removed on Unloaded.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.ComponentModel;
using Calvavio.ErcDesigner.ViewModels;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Docking;
using Calvavio.ErcDesigner.DataModels;


namespace Calvavio.ErcDesigner
{
    /// <summary>
    /// UserControl for the view of the selected logic component.
    /// </summary>
    public partial class LogicComponentViewer : UserControl
    {
        #region Members
        
        /// <summary>
        /// Width for the wide component-properties mode. UsePropertiesWidth overwrites it with the
        /// live width when leaving that mode, so a user's resize is kept.
        /// </summary>
        private double _componentPropertiesWidth = 600;
        /// <summary>
        /// Width for the compact editor mode, saved and restored the same way as the wide width.
        /// </summary>
        private double _compactPropertiesWidth = 432;
        /// <summary>
        /// Tied to logicDocking. It is switched on and off with IsVisible and switched off in
        /// DetachPaneSelectionHandlers.
        /// </summary>
        private readonly Helpers.DockingWorkspaceWindowManager _workspaceWindowManager;
        /// <summary>
        /// Null until SetNavigationPane accepts a pane. Only the six view panes and the two editor
        /// panes are ever stored here.
        /// </summary>
        private RadPane _navigationPane;
        /// <summary>
        /// Starts false to match the wide width the container begins with.
        /// </summary>
        private bool _usingCompactPropertiesWidth;

        #endregion
        #region Constructors

        /// <summary>
        /// Constructor.
        /// </summary>
        public LogicComponentViewer()
        {
            // Must run first, because the named panes and logicDocking used below are created
            // here.
            this.InitializeComponent();
            _workspaceWindowManager = new Helpers.DockingWorkspaceWindowManager(logicDocking);
            // Sets the task control pane's visibility from LogicEditEnabled before the control is
            // first shown.
            this.UpdateStatusSimulationPane();

            //-- Register event handlers
            PropertyChangedEventManager.AddHandler(RoomDirector.Instance.RoomSettingsViewModel, this.RoomSettingsViewModel_PropertyChanged, string.Empty);
            // An empty property name subscribes to every property change. The weak event manager
            // keeps the singletons from holding this control alive.
            PropertyChangedEventManager.AddHandler(RoomDirector.Instance, this.RoomDirector_PropertyChanged, string.Empty);
            // UserControl_Loaded calls AttachPaneSelectionHandlers again, so handlers can be
            // detached and reattached as the control leaves and re-enters the tree.
            Unloaded += (_, _) => DetachPaneSelectionHandlers();
            DataContextChanged += (_, _) => AttachModel();
            // Attached here as well as on Loaded, so pane selections made before loading still
            // update the model.
            AttachPaneSelectionHandlers();
        }

        /// <summary>
        /// The _paneHandlersAttached guard stops a second registration (constructor, then Loaded),
        /// which would make each handler run twice per change.
        /// </summary>
        private void AttachPaneSelectionHandlers()
        {
            if (_paneHandlersAttached)
            {
                return;
            }

            _paneHandlersAttached = true;
            AddPaneSelectionHandler(logicsPane, LogicsPane_IsSelectedChanged);
            AddPaneSelectionHandler(locksPane, LocksPane_IsSelectedChanged);
            AddPaneSelectionHandler(switchesPane, SwitchesPane_IsSelectedChanged);
            AddPaneSelectionHandler(triggersPane, TriggersPane_IsSelectedChanged);
            AddPaneSelectionHandler(hintsPane, HintsPane_IsSelectedChanged);
            AddPaneSelectionHandler(quickControlsPane, QuickControlsPane_IsSelectedChanged);
        }

        #endregion
        #region Properties

        /// <summary>
        /// Set by AttachPaneSelectionHandlers and cleared by DetachPaneSelectionHandlers, so the
        /// two always alternate.
        /// </summary>
        private bool _paneHandlersAttached;
        /// <summary>
        /// The view model currently subscribed to. It is kept apart from DataContext so the old
        /// model can still be unsubscribed after DataContext has already changed.
        /// </summary>
        private LogicComponentViewModel _observedModel;

        /// <summary>
        /// Falls back to viewPaneGroup's selected pane when no navigation pane is recorded or it is
        /// hidden or not Visible. For example, after the script editor pane is hidden, this returns
        /// whichever view pane is selected.
        /// </summary>
        internal RadPane NavigationPane => _navigationPane == null || _navigationPane.IsHidden || _navigationPane.Visibility != Visibility.Visible ? viewPaneGroup.SelectedItem as RadPane : _navigationPane;

        /// <summary>
        /// Null whenever DataContext is not a LogicComponentViewModel; most methods return early in
        /// that case.
        /// </summary>
        private LogicComponentViewModel Model => DataContext as LogicComponentViewModel;

        /// <summary>
        /// Returns the logic diagram.
        /// </summary>
        public RadDiagram logicDiagram => logicsView.LogicDiagram;

        /// <summary>
        /// Raised by SetNavigationPane after the properties content has been updated.
        /// </summary>
        internal event EventHandler NavigationPaneChanged;

        /// <summary>
        /// Receives only the editor panes among those about to close.
        /// </summary>
        internal event Action<IReadOnlyList<RadPane>> NavigationPanesClosing;

        #endregion
        #region Delegates and events

        #endregion
        #region Methods

        /// <summary>
        /// Shows the given logic component in its view and selects it.
        /// </summary>
        public bool ShowComponent(LogicComponentModel component)
        {
            // Returns false without changing anything when there is no model or no component.
            if (Model == null || component == null)
            {
                return false;
            }

            // Collections are tested in the order locks, switches, operations, items, and the
            // first match wins. A component found in several collections shows in the earliest
            // one.
            if (Model.LockCollection.Contains(component))
            {
                locksPane.IsSelected = true;
                locksView.SelectComponent(component);
                Model.CurrentView = Types.LogicViewType.LockView;
            }
            else if (Model.SwitchCollection.Contains(component))
            {
                switchesPane.IsSelected = true;
                switchesView.SelectComponent(component);
                Model.CurrentView = Types.LogicViewType.SwitchView;
            }
            else if (Model.OperationCollection.Contains(component))
            {
                triggersPane.IsSelected = true;
                triggersView.SelectComponent(component);
                Model.CurrentView = Types.LogicViewType.TriggerView;
            }
            else if (Model.ItemCollection.Contains(component))
            {
                logicsPane.IsSelected = true;
                // Logic diagram items are selected through the model rather than through a view.
                Model.SelectLogicComponentInDiagram(component);
                Model.CurrentView = Types.LogicViewType.LogicView;
            }
            else
            {
                // A component found in no collection leaves the panes and CurrentView untouched.
                return false;
            }

            // Assigned last because the pane selection handlers above have already set it to each
            // view's earlier selection.
            Model.CurrentLogicComponent = component;
            propertiesPane.IsSelected = true;
            return true;
        }

        #endregion
        #region Event handling

        /// <summary>
        /// Reattaches the handlers removed on Unloaded, subscribes to the current model, and then
        /// picks a pane if no visible one is selected.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            _workspaceWindowManager.SetWorkspaceActive(IsVisible);
            AttachPaneSelectionHandlers();
            AttachModel();
            SelectInitialPane();
        }

        /// <summary>
        /// Moves the PropertyChanged subscription from the previously observed model to the current
        /// DataContext. It then syncs the editor panes and the properties content.
        /// </summary>
        private void AttachModel()
        {
            // Reference equality, so an unchanged model, including null to null, does nothing.
            if (ReferenceEquals(_observedModel, Model))
            {
                return;
            }

            if (_observedModel != null)
            {
                PropertyChangedEventManager.RemoveHandler(_observedModel, Model_PropertyChanged, string.Empty);
            }

            _observedModel = Model;
            if (_observedModel != null)
            {
                PropertyChangedEventManager.AddHandler(_observedModel, Model_PropertyChanged, string.Empty);
            }
            // An editor pane is shown only when the model has a target for it. With no model, both
            // are hidden.
            commandListPane.IsHidden = _observedModel?.EffectSequenceEditorTarget == null;
            scriptEditorPane.IsHidden = _observedModel?.ScriptEditorTarget == null;
            this.UpdatePropertiesContent();
        }

        /// <summary>
        /// Mirrors AttachPaneSelectionHandlers. Delegates created again from the same methods
        /// compare equal to the ones added, so the same handlers are removed.
        /// </summary>
        private void DetachPaneSelectionHandlers()
        {
            if (!_paneHandlersAttached)
            {
                return;
            }

            _paneHandlersAttached = false;
            foreach (var (pane, handler) in new (RadPane, EventHandler)[]
            {
                (logicsPane, LogicsPane_IsSelectedChanged),
                (locksPane, LocksPane_IsSelectedChanged),
                (switchesPane, SwitchesPane_IsSelectedChanged),
                (triggersPane, TriggersPane_IsSelectedChanged),
                (hintsPane, HintsPane_IsSelectedChanged),
                (quickControlsPane, QuickControlsPane_IsSelectedChanged)
            })
            {
                DependencyPropertyDescriptor.FromProperty(RadTabItem.IsSelectedProperty, typeof(RadPane))
                    .RemoveValueChanged(pane, handler);
            }
            // Switches the workspace off whenever the handlers are detached, which is on Unloaded.
            _workspaceWindowManager.SetWorkspaceActive(false);
        }

        /// <summary>
        /// The descriptor reports every change of IsSelected, true or false. That is why each pane
        /// handler checks IsSelected itself.
        /// </summary>
        private static void AddPaneSelectionHandler(RadPane pane, EventHandler handler)
        {
            DependencyPropertyDescriptor.FromProperty(RadTabItem.IsSelectedProperty, typeof(RadPane))
                .AddValueChanged(pane, handler);
        }

        /// <summary>
        /// Each property is checked separately, since one notification can match only one name but
        /// all branches must be reachable.
        /// </summary>
        private void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(LogicComponentViewModel.CurrentView))
            {
                SelectPaneForCurrentView();
            }
            if (e.PropertyName == nameof(LogicComponentViewModel.SelectedDockingTab))
            {
                SelectRequestedDockingTab();
            }
            if (e.PropertyName == nameof(LogicComponentViewModel.EffectSequenceEditorTarget))
            {
                // A null target hides its pane. A new non-null target is not unhidden here;
                // ActivatePane in SelectRequestedDockingTab does that.
                if (Model?.EffectSequenceEditorTarget == null)
                {
                    commandListPane.IsHidden = true;
                }
                UpdatePropertiesContent();
            }
            if (e.PropertyName == nameof(LogicComponentViewModel.ScriptEditorTarget))
            {
                if (Model?.ScriptEditorTarget == null)
                {
                    scriptEditorPane.IsHidden = true;
                }
                UpdatePropertiesContent();
            }
        }

        /// <summary>
        /// Ignores closes that involve no editor pane. If the editor being closed is the navigation
        /// pane, a view pane is reselected so the properties pane falls back to component
        /// properties.
        /// </summary>
        void LogicDocking_PreviewClose(object sender, StateChangeEventArgs e)
        {
            var editorPanes = e.Panes.Where(pane => pane == commandListPane || pane == scriptEditorPane).ToArray();
            if (editorPanes.Length == 0)
            {
                return;
            }

            NavigationPanesClosing?.Invoke(editorPanes);
            if (editorPanes.Contains(NavigationPane))
            {
                SelectPaneForCurrentView();
            }
        }

        /// <summary>
        /// For each editor pane that actually closed, tells the model to close that editor. A null
        /// model is skipped.
        /// </summary>
        void LogicDocking_Close(object sender, StateChangeEventArgs e)
        {
            if (e.Panes.Contains(commandListPane))
            {
                Model?.CloseEffectSequence();
            }

            if (e.Panes.Contains(scriptEditorPane))
            {
                Model?.CloseScriptEditor();
            }
        }

        private void ViewPaneGroup_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Null when the selection was cleared, and SetNavigationPane ignores null.
            var selectedPane = e.AddedItems.OfType<RadPane>().FirstOrDefault();
            SetNavigationPane(selectedPane);
        }

        private void LogicDocking_ActivePaneChanged(object sender, ActivePangeChangedEventArgs e)
        {
            var activePane = (sender as RadDocking)?.ActivePane;
            // The command list pane maps to the effect sequence target and the script pane to the
            // script target. Any other pane clears the active editor.
            AssetViewModelBase.SetActiveEditor(activePane == commandListPane ? Model?.EffectSequenceEditorTarget : activePane == scriptEditorPane ? Model?.ScriptEditorTarget : null);
            SetNavigationPane(activePane);
        }

        void SetNavigationPane(RadPane pane)
        {
            // Ignores null, the current pane and any pane outside the six view panes and two
            // editor panes. Activating the properties or task control pane therefore never changes
            // what the properties pane shows.
            if (pane == null || pane == _navigationPane || (pane != logicsPane && pane != locksPane && pane != switchesPane && pane != triggersPane && pane != hintsPane && pane != quickControlsPane && pane != commandListPane && pane != scriptEditorPane))
            {
                return;
            }

            _navigationPane = pane;
            // Content is refreshed before the event is raised, so listeners see the updated state.
            UpdatePropertiesContent();
            NavigationPaneChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Updates the properties pane between the selected component's controls and command-list asset metadata.
        /// </summary>
        void UpdatePropertiesContent()
        {
            // Returns while this named element is not yet assigned, so calls that arrive before
            // the XAML tree is complete do nothing.
            if (this.scriptFunctionBuilder == null)
            {
                return;
            }
            var active = this.NavigationPane;
            // An editor panel is shown only when its pane is the navigation pane and the model
            // still has a target for it.
            var showCommandList = active == this.commandListPane
                && this.Model?.EffectSequenceEditorTarget != null;
            var showScript = active == this.scriptEditorPane && this.Model?.ScriptEditorTarget != null;
            if (Model != null)
            {
                // Tells the model which editor the properties pane now shows; anything else counts
                // as Properties.
                Model.ActiveEditor = showCommandList
                    ? Types.LogicDockingTab.EffectSequence
                    : showScript ? Types.LogicDockingTab.Script : Types.LogicDockingTab.Properties;
            }
            var showEditor = showCommandList || showScript;
            // Compact width is used for both editors and for the hints and quick controls panes.
            // For example, moving from logicsPane to hintsPane switches to compact.
            this.UsePropertiesWidth(
                showEditor || active == this.hintsPane || active == this.quickControlsPane);
            var commandListVisible = this.effectSequenceProperties.Visibility == Visibility.Visible;
            var scriptVisible = this.scriptFunctionBuilder.Visibility == Visibility.Visible;
            // Width and ActiveEditor have already been updated above, so only panel visibility is
            // skipped when it already matches.
            if (showCommandList == commandListVisible
                && showScript == scriptVisible)
            {
                return;
            }

            // Pending command list edits are committed before that panel is collapsed.
            if (commandListVisible && !showCommandList
                && this.effectSequenceProperties.DataContext
                    is CommandSequenceModel sequence)
            {
                sequence.TryCommitEdits();
            }
            // Exactly one of the three panels ends up Visible: component properties when no editor
            // is shown, otherwise the chosen editor panel.
            this.componentPropertiesContent.Visibility = showEditor
                ? Visibility.Collapsed
                : Visibility.Visible;
            this.effectSequenceProperties.Visibility = showCommandList
                ? Visibility.Visible
                : Visibility.Collapsed;
            this.scriptFunctionBuilder.Visibility = showScript
                ? Visibility.Visible
                : Visibility.Collapsed;
            if (showEditor)
            {
                this.propertiesPane.IsSelected = true;
            }
        }

        /// <summary>
        /// Switches between the wider component-properties pane width and narrower metadata-editor width.
        /// </summary>
        void UsePropertiesWidth(bool compact)
        {
            // Widths are saved only on a real mode change, so repeated calls do not overwrite the
            // stored width.
            if (_usingCompactPropertiesWidth == compact)
            {
                return;
            }

            var currentWidth = propertiesSplitContainer.Width;
            // Width is NaN when no explicit width has been set yet, so the docking panel's initial
            // width is used instead.
            if (double.IsNaN(currentWidth))
            {
                currentWidth = DockingPanel.GetInitialSize(propertiesSplitContainer).Width;
            }

            // The live width is stored for the mode being left. For example, a compact width
            // dragged to 500 is saved when switching to wide (600), and restored when switching
            // back.
            if (_usingCompactPropertiesWidth)
            {
                _compactPropertiesWidth = currentWidth;
            }
            else
            {
                _componentPropertiesWidth = currentWidth;
            }

            _usingCompactPropertiesWidth = compact;
            propertiesSplitContainer.Width = compact ? _compactPropertiesWidth : _componentPropertiesWidth;
        }

        void ScriptFunctionBuilder_InsertRequested(object sender, EventArgs e)
        {
            // Forwards the builder's insert request to the script editor.
            this.scriptEditorControl.InsertConstructedFunction();
        }

        /// <summary>
        /// Selects the given navigation pane (one of viewPaneGroup's children).
        /// </summary>
        internal void SelectNavigationPane(RadPane pane)
        {
            pane.IsSelected = true;
            pane.Focus();
            // Records the pane directly as well. If selection events also report it,
            // SetNavigationPane ignores the repeat.
            SetNavigationPane(pane);
        }

        /// <summary>
        /// Sets the selected tab in logicViewPanel when the tab LogicView is selected.
        /// </summary>
        private void LogicsPane_IsSelectedChanged(object sender, EventArgs e)
        {
            // The handler also fires on deselection, which is ignored.
            if (logicsPane.IsSelected)
            {
                // The view's own selection becomes the current component, so returning to a tab
                // restores what it last had selected.
                SelectView(Types.LogicViewType.LogicView, logicsView.SelectedLogicComponent);
            }
        }

        private void LocksPane_IsSelectedChanged(object sender, EventArgs e)
        {
            if (locksPane.IsSelected)
            {
                SelectView(Types.LogicViewType.LockView, locksView.SelectedLogicComponent);
            }
        }

        private void SwitchesPane_IsSelectedChanged(object sender, EventArgs e)
        {
            if (switchesPane.IsSelected)
            {
                SelectView(Types.LogicViewType.SwitchView, switchesView.SelectedLogicComponent);
            }
        }

        private void TriggersPane_IsSelectedChanged(object sender, EventArgs e)
        {
            if (triggersPane.IsSelected)
            {
                SelectView(Types.LogicViewType.TriggerView, triggersView.SelectedLogicComponent);
            }
        }

        private void HintsPane_IsSelectedChanged(object sender, EventArgs e)
        {
            if (hintsPane.IsSelected)
            {
                // Hints and quick controls have no component, so the current component is cleared.
                SelectView(Types.LogicViewType.HintView, null);
            }
        }

        private void QuickControlsPane_IsSelectedChanged(object sender, EventArgs e)
        {
            if (quickControlsPane.IsSelected)
            {
                SelectView(Types.LogicViewType.QuickControlsView, null);
            }
        }

        private void SelectView(Types.LogicViewType view, LogicComponentModel selectedComponent)
        {
            if (Model == null)
            {
                return;
            }

            // If the model raises CurrentView, Model_PropertyChanged calls
            // SelectPaneForCurrentView, which reselects the pane that is already selected.
            Model.CurrentView = view;
            Model.CurrentLogicComponent = selectedComponent;
        }

        /// <summary>
        /// Handle property changed for RoomDirector's room settings view model.
        /// </summary>
        private void RoomSettingsViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(RoomSettingsViewModel.ProjectType))
            {
                // A new project type resets the view to that type's default pane.
                SelectDefaultPane();
            }
        }

        /// <summary>
        /// Handle property changed for RoomDirector.
        /// </summary>
        private void RoomDirector_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Remembers the selected properties-group tab other than the task control pane. When
            // logic editing is turned off, that tab is reselected after the pane visibility
            // update.
            if (e.PropertyName == nameof(RoomDirector.LogicEditEnabled))
            {
                //-- Get selected tab
                var selectedTab = propertiesPaneGroup.Items.OfType<RadPane>().FirstOrDefault(pane => pane.IsSelected && pane != taskControlPane);
                
                //-- Update Status/Simulation pane visibility
                UpdateStatusSimulationPane();

                //-- Check if logic edit is disabled
                if (!RoomDirector.Instance.LogicEditEnabled && selectedTab != null)
                {
                    //-- Restore previously selected tab
                    selectedTab.IsSelected = true;
                }
            }
        }
        
        /// <summary>
        /// Update Status/Simulation pane visibility.
        /// </summary>
        private void UpdateStatusSimulationPane()
        {
            //-- Get value
            var wasVisible = !RoomDirector.Instance.LogicEditEnabled;
            // wasVisible is the new state: true when logic editing is disabled. wasHidden is the
            // pane's state before this update.
            var wasHidden = taskControlPane.IsHidden;
            var selectedTab = propertiesPaneGroup.Items.OfType<RadPane>().FirstOrDefault(pane => pane.IsSelected && pane != taskControlPane);

            // Moves the selection to the properties pane before hiding a selected task control
            // pane.
            if (!wasVisible && taskControlPane.IsSelected)
            {
                ActivatePane(propertiesPane);
            }

            //-- Update visibility
            taskControlPane.IsHidden = !wasVisible;
            // Both IsHidden and Visibility are set, because ActivatePane and IsVisiblePaneSelected
            // check both.
            taskControlPane.Visibility = wasVisible ? Visibility.Visible : Visibility.Collapsed;

            //-- Check if visibility changed
            if (wasVisible && wasHidden)
            {
                // A task control pane that has just been shown does not keep the selection. The
                // earlier tab, or the properties pane, is selected again.
                taskControlPane.IsSelected = false;
                (selectedTab ?? propertiesPane).IsSelected = true;
            }
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Null-conditional because visibility changes can arrive before the manager is
            // assigned.
            _workspaceWindowManager?.SetWorkspaceActive(IsVisible);
            if (IsVisible)
            {
                SelectInitialPane();
            }
        }

        /// <summary>
        /// Keeps a selection the user already has and falls back to the default only when no
        /// visible view pane is selected.
        /// </summary>
        private void SelectInitialPane()
        {
            if (this.IsVisiblePaneSelected())
            {
                return;
            }

            this.SelectDefaultPane();
        }

        private bool IsVisiblePaneSelected()
        {
            return viewPaneGroup.Items.OfType<RadPane>().Any(pane =>
                !pane.IsHidden &&
                pane.Visibility == Visibility.Visible &&
                pane.IsSelected);
        }

        private void SelectDefaultPane()
        {
            // Full projects open on the logic diagram; every other project type opens on locks.
            if (RoomDirector.Instance.RoomSettingsViewModel.ProjectType == Calvavio.ErcBasics.Types.ProjectType.Full)
            {
                logicsPane.IsSelected = true;
                // SelectView is called directly because setting IsSelected on an already selected
                // pane raises no change, so the pane handler would not run.
                SelectView(Types.LogicViewType.LogicView, logicsView.SelectedLogicComponent);
            }
            else
            {
                locksPane.IsSelected = true;
                SelectView(Types.LogicViewType.LockView, locksView.SelectedLogicComponent);
            }
        }

        private void SelectPaneForCurrentView()
        {
            if (Model == null)
            {
                return;
            }

            // Logic, hints and quick controls are selected only when their pane is Visible. Locks,
            // switches and triggers are selected unconditionally. Any other value leaves the
            // selection as it is.
            switch (Model.CurrentView)
            {
                case Types.LogicViewType.LogicView when logicsPane.Visibility == Visibility.Visible:
                    logicsPane.IsSelected = true;
                    break;
                case Types.LogicViewType.LockView:
                    locksPane.IsSelected = true;
                    break;
                case Types.LogicViewType.SwitchView:
                    switchesPane.IsSelected = true;
                    break;
                case Types.LogicViewType.TriggerView:
                    triggersPane.IsSelected = true;
                    break;
                case Types.LogicViewType.HintView when hintsPane.Visibility == Visibility.Visible:
                    hintsPane.IsSelected = true;
                    break;
                case Types.LogicViewType.QuickControlsView when quickControlsPane.Visibility == Visibility.Visible:
                    quickControlsPane.IsSelected = true;
                    break;
            }
        }

        private void SelectRequestedDockingTab()
        {
            if (Model == null)
            {
                return;
            }

            switch (Model.SelectedDockingTab)
            {
                case Types.LogicDockingTab.Properties:
                    // Leaving an editor for Properties first returns navigation to a view pane, so
                    // the properties pane shows component properties again.
                    if (this.NavigationPane == commandListPane || this.NavigationPane == scriptEditorPane)
                    {
                        this.SelectPaneForCurrentView();
                    }
                    ActivatePane(this.propertiesPane);
                    break;
                // Editor tabs are honored only when a target exists, and TaskControl only while
                // logic editing is disabled. Otherwise the request is ignored.
                case Types.LogicDockingTab.EffectSequence when Model.EffectSequenceEditorTarget != null:
                    ActivatePane(commandListPane);
                    // Sets the navigation pane explicitly, so the properties pane switches to the
                    // editor panel before it is brought to the front.
                    SetNavigationPane(commandListPane);
                    this.propertiesPane.IsSelected = true;
                    break;
                case Types.LogicDockingTab.Script when Model.ScriptEditorTarget != null:
                    ActivatePane(scriptEditorPane);
                    SetNavigationPane(scriptEditorPane);
                    this.propertiesPane.IsSelected = true;
                    this.scriptEditorControl.FocusEditor();
                    break;
                case Types.LogicDockingTab.TaskControl when !RoomDirector.Instance.LogicEditEnabled:
                    ActivatePane(taskControlPane);
                    break;
            }
        }

        /// <summary>
        /// Unhides, selects and focuses the pane. A null pane is ignored.
        /// </summary>
        private static void ActivatePane(RadPane pane)
        {
            if (pane == null)
            {
                return;
            }

            // Both flags are cleared because UpdateStatusSimulationPane can collapse the task
            // control pane through either one.
            pane.Visibility = Visibility.Visible;
            pane.IsHidden = false;
            pane.IsSelected = true;
            pane.Focus();
        }




        #endregion
    }
}
