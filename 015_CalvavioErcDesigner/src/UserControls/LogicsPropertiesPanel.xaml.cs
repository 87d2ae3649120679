/*
 * Code-behind for the properties panel of a logic component. It keeps the tab control in step with
 * the LogicComponentViewModel held in DataContext. Changes in the view model queue a deferred tab
 * selection, and a tab the user picks is written back only if no sync is pending and the component
 * is unchanged. Focus requests from the view model run at background priority and are then reset.
 * The Component property feeds the room assignment view model behind the organization fields, and
 * the button handlers edit the component directly.
 */
using Calvavio.ErcBasics.Types;
using Calvavio.ErcBasics.Helpers;
using Telerik.Windows.Controls;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Services;
using Calvavio.ErcDesigner.ViewModels;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Calvavio.ErcDesigner.UserControls;

public partial class LogicsPropertiesPanel : UserControl
{
    /// <summary>
    /// Each new Component value is passed on to _assignment through ComponentChanged.
    /// </summary>
    public static readonly DependencyProperty ComponentProperty = DependencyProperty.Register(
        nameof(Component), typeof(LogicComponentModel), typeof(LogicsPropertiesPanel), new PropertyMetadata(null, ComponentChanged));


    public LogicComponentModel Component
    {
        get => (LogicComponentModel)GetValue(ComponentProperty);
        set => SetValue(ComponentProperty, value);
    }

    /// <summary>
    /// The same picker state object is handed to every monitoring dialog this panel opens.
    /// </summary>
    private readonly ObjectPickerState _monitorPickerState = new ObjectPickerState();
    private readonly ErcDesigner.ViewModels.RoomAssignmentViewModel _assignment;
    /// <summary>
    /// Component that was current at the last tab sync, used to reject tab changes that belong to a
    /// different component.
    /// </summary>
    private LogicComponentModel? _tabComponent;
    /// <summary>
    /// True while a tab sync is queued. It merges repeated requests into one and stops the sync's
    /// own selection from being written back.
    /// </summary>
    private bool _tabSelectionPending;

    public LogicsPropertiesPanel()
    {
        _assignment = new ErcDesigner.ViewModels.RoomAssignmentViewModel(RoomDirector.Instance);
        InitializeComponent();
        organizationFields.DataContext = _assignment;
        DataContextChanged += ObserveTabAvailability;
        Loaded += (_, _) => ScheduleTabSelection();
    }

    /// <summary>
    /// Handlers are attached through the weak PropertyChangedEventManager, and an empty name
    /// subscribes to every property. They are removed from the old view model so it no longer
    /// triggers syncs.
    /// </summary>
    private void ObserveTabAvailability(object sender, DependencyPropertyChangedEventArgs args)
    {
        if (args.OldValue is LogicComponentViewModel oldValue)
        {
            PropertyChangedEventManager.RemoveHandler(oldValue, PropertiesNavigationChanged, string.Empty);
        }
        if (args.NewValue is LogicComponentViewModel newValue)
        {
            PropertyChangedEventManager.AddHandler(newValue, PropertiesNavigationChanged, string.Empty);
        }
        ScheduleTabSelection();
    }

    private void PropertiesNavigationChanged(object? sender, PropertyChangedEventArgs args)
    {
        var property = args.PropertyName;
        if (property == nameof(LogicComponentViewModel.AvailablePropertiesTabs) ||
            property == nameof(LogicComponentViewModel.SelectedPropertiesTab) ||
            property == nameof(LogicComponentViewModel.CurrentLogicComponent))
        {
            ScheduleTabSelection();
        }
        if (args.PropertyName == nameof(LogicComponentViewModel.SelectedPropertiesFocusTarget))
        {
            // Background priority runs after Loaded-priority work, including the queued tab sync,
            // so focus lands after the tabs are settled.
            Dispatcher.BeginInvoke(FocusRequestedProperty, System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    private void ScheduleTabSelection()
    {
        if (_tabSelectionPending)
        {
            return;
        }

        _tabSelectionPending = true;
        Dispatcher.BeginInvoke(() =>
        {
            try
            {
                var viewModel = DataContext as LogicComponentViewModel;
                var name = viewModel?.SelectedPropertiesTab;
                // A null name, or a name that matches no tab header, clears the selection.
                componentTabs.SelectedItem = name is not null
                    ? componentTabs.Items.OfType<RadTabItem>().FirstOrDefault(tab => Equals(tab.Header, name))
                    : null;
                _tabComponent = viewModel?.CurrentLogicComponent;
            }
            finally
            {
                // The flag is reset in finally; if selection threw, the flag would otherwise stay
                // set and block every later sync.
                _tabSelectionPending = false;
            }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void ComponentTabs_SelectionChanged(object sender, SelectionChangedEventArgs args)
    {
        // Checking OriginalSource ignores SelectionChanged bubbling up from selectors nested
        // inside the tabs.
        if (!ReferenceEquals(args.OriginalSource, componentTabs) || _tabSelectionPending)
        {
            return;
        }
        // If the component changed since the last sync, the event belongs to the old selection and
        // must not overwrite the new component's tab.
        if (DataContext is not LogicComponentViewModel viewModel ||
            !ReferenceEquals(_tabComponent, viewModel.CurrentLogicComponent))
        {
            return;
        }
        // Only a visible tab whose string header is listed in AvailablePropertiesTabs is stored.
        if (componentTabs.SelectedItem is RadTabItem item &&
            item.Header is string name &&
            item.Visibility == Visibility.Visible &&
            viewModel.AvailablePropertiesTabs.Contains(name))
        {
            viewModel.SelectedPropertiesTab = name;
        }
    }

    private void FocusRequestedProperty()
    {
        // When the panel is hidden or has no view model, the focus target is left set rather than
        // cleared.
        if (DataContext is not LogicComponentViewModel viewModel || !IsVisible)
        {
            return;
        }
        switch (viewModel.SelectedPropertiesFocusTarget)
        {
            case ErcDesigner.Types.LogicPropertiesFocusTarget.Name:
                nameTextBox.Focus();
                nameTextBox.SelectAll();
                break;
            case ErcDesigner.Types.LogicPropertiesFocusTarget.GameHostNote:
                solutionNoteTextBox.Focus();
                solutionNoteTextBox.SelectAll();
                break;
            case ErcDesigner.Types.LogicPropertiesFocusTarget.SolvedConditions:
                // Solved conditions focus with no specific step, while conditional effects focus
                // the component's current event.
                componentFlowView.FocusStep(null);
                break;
            case ErcDesigner.Types.LogicPropertiesFocusTarget.ConditionalEffects:
                conditionalEffectsView.FocusStep(viewModel.CurrentLogicComponent?.CurrentEvent);
                break;
        }
        // Reset to None after any target, including ones not handled above.
        viewModel.SelectedPropertiesFocusTarget = ErcDesigner.Types.LogicPropertiesFocusTarget.None;
    }

    private static void ComponentChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        ((LogicsPropertiesPanel)sender)._assignment.Subject =
            (LogicComponentModel?)args.NewValue;
    }

    /// <summary>
    /// The component is captured before the dialog opens. The callback throws instead of creating a
    /// subgroup if the panel has since switched to a different component.
    /// </summary>
    private void NewSubgroup_Click(object sender, RoutedEventArgs args)
    {
        if (!_assignment.CanEdit)
        {
            return;
        }

        var subject = Component;
        new EditorDialogs.RoomOrganizationNameDialog("New Subgroup", "", name =>
        {
            if (!ReferenceEquals(Component, subject))
            {
                throw new System.InvalidOperationException("The selected object has changed.");
            }
            _assignment.CreateSubgroup(name);
        })
        {
            Owner = Window.GetWindow(this) ?? System.Windows.Application.Current?.MainWindow
        }.ShowDialog();
    }

    private void PulseLock_Click(object sender, RoutedEventArgs args)
    {
        // Fills in a 250 ms pulse only for a lock that has none set; a non-zero duration is kept.
        if (Component is { IsLock: true, LockPulseDurationMs: 0 })
        {
            Component.LockPulseDurationMs = 250;
        }
    }

    private void ManualCompletion_Click(object sender, RoutedEventArgs args)
    {
        // The view model comes from the checkbox's own DataContext. An indeterminate (null) state
        // does nothing, checked maps to Actor, and unchecked maps to Player.
        if (sender is not CheckBox { DataContext: LogicComponentViewModel viewModel } checkBox ||
            checkBox.IsChecked is not { } manualCompletion ||
            viewModel.CurrentLogicComponent is not { IsAction: true } component)
        {
            return;
        }

        component.ActionPerformedBy = manualCompletion
            ? ActionPerformer.Actor
            : ActionPerformer.Player;
    }

    private void ClearOutput_Click(object sender, RoutedEventArgs args)
    {
        if (Component is { IsLockOrSwitch: true } component)
        {
            component.OutputId = null;
        }
    }

    private void ClearDoorInput_Click(object sender, RoutedEventArgs args)
    {
        if (Component is { IsLock: true } component)
        {
            component.InputId = null;
        }
    }

    private void EditScript_Click(object sender, RoutedEventArgs args)
    {
        // Opens the editor only when logic editing is enabled and the view model's current
        // component is the one this panel shows.
        if (RoomDirector.Instance.LogicEditEnabled &&
            DataContext is LogicComponentViewModel viewModel && viewModel.CurrentLogicComponent == Component)
        {
            viewModel.OpenScriptEditor();
        }
    }

    private void EditMonitoringButton_Click(object sender, RoutedEventArgs args)
    {
        var component = Component;
        if (component is null)
        {
            return;
        }
        var vm = new EditMonitoringObjectViewModel(component, _monitorPickerState);
        var dlg = new EditorDialogs.EditMonitoringObjectsDialog(vm)
        {
            Owner = Window.GetWindow(this) ?? System.Windows.Application.Current?.MainWindow
        };
        dlg.ShowDialog();
        // However the dialog closed, the monitored list is replaced with the IDs selected in the
        // view model.
        component.ObjectsToMonitor.Clear();
        ObservableCollectionHelper.AddMultiple(component.ObjectsToMonitor, vm.SelectedObjectIds.Select(item => item.Id));
    }

    private void ClearImageButton_Click(object sender, RoutedEventArgs args)
    {
        if (Component is not null)
        {
            Component.SelectedSolutionImage = null;
        }
    }

    private void AddImageButton_Click(object sender, RoutedEventArgs args)
    {
        // ImportFiles may return null or nothing; only the first imported path is used.
        if (Component is not null &&
            MediaManager.Instance.ImageDirectory.ImportFiles()?.FirstOrDefault() is { } filePath)
        {
            Component.SelectedSolutionImage = filePath;
        }
    }
}
