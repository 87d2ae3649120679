/*
 * Code-behind for a WPF control that edits the logic component exposed by a
 * LogicComponentViewModel found in its DataContext. It weakly subscribes to the view model's
 * PropertyChanged and tracks which instance it observes. When the component, the tab list or the
 * chosen tab changes, it queues one deferred sync that selects the matching visible tab. User tab
 * clicks are written back only once that sync has run for the current component. Focus requests
 * arrive through SelectedPropertiesFocusTarget and are reset to None after handling. The remaining
 * handlers open modal dialogs for conditions, monitored objects and on-condition events, or write
 * button choices straight to CurrentLogicComponent.
 */
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcDesigner.EditorDialogs;
using Calvavio.ErcDesigner.Services;
using Calvavio.ErcDesigner.ViewModels;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Window = System.Windows.Window;

namespace Calvavio.ErcDesigner.UserControls;

public partial class LogicPropertiesView : UserControl
{
    /// <summary>
    /// The instance currently subscribed to, kept apart from DataContext so the handler can still
    /// be removed from the old view model after DataContext has already changed.
    /// </summary>
    private LogicComponentViewModel _observedModel;
    /// <summary>
    /// Component for which the last deferred tab sync ran; TabControl_SelectionChanged writes back
    /// only while this equals the current component, so selection churn from a component switch is
    /// not stored as the user's choice.
    /// </summary>
    private DataModels.LogicComponentModel _synchronizedComponent;
    /// <summary>
    /// The same instance is handed to every condition dialog this view opens, so whatever it holds
    /// carries over from one opening to the next.
    /// </summary>
    private readonly ObjectPickerState _solvedObjectPickerState = new();
    /// <summary>
    /// Separate instance for the monitoring dialog, so it does not share state with the condition
    /// dialogs.
    /// </summary>
    private readonly ObjectPickerState _monitorObjectPickerState = new();
    /// <summary>
    /// True from scheduling until the deferred tab sync has run; it folds repeated requests into
    /// one dispatcher callback and makes TabControl_SelectionChanged ignore changes during that
    /// window.
    /// </summary>
    private bool _tabSelectionSyncPending;

    public LogicPropertiesView()
    {
        InitializeComponent();
        // Loaded resubscribes after an Unloaded, because a reloaded control keeps its DataContext
        // and DataContextChanged would not fire again.
        Loaded += LogicPropertiesView_Loaded;
        Unloaded += (sender, args) => ObserveModel(null);
        DataContextChanged += (sender, args) => ObserveModel(Model);
    }

    /// <summary>
    /// Null when DataContext is absent or is not a LogicComponentViewModel.
    /// </summary>
    private LogicComponentViewModel Model => DataContext as LogicComponentViewModel;

    private void LogicPropertiesView_Loaded(object sender, RoutedEventArgs e)
    {
        ObserveModel(Model);
        // Scheduled here as well, because ObserveModel returns early without scheduling when the
        // model was already observed.
        SchedulePropertiesTabSelection();
    }

    private void ObserveModel(LogicComponentViewModel model)
    {
        // Loaded after DataContextChanged passes the same instance; returning here avoids
        // subscribing twice.
        if (ReferenceEquals(_observedModel, model))
        {
            return;
        }

        if (_observedModel != null)
        {
            // The weak manager keeps the view model from holding this control alive through the
            // subscription.
            WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>
                .RemoveHandler(_observedModel, nameof(INotifyPropertyChanged.PropertyChanged), Model_PropertyChanged);
        }

        _observedModel = model;
        if (model != null)
        {
            WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>
                .AddHandler(model, nameof(INotifyPropertyChanged.PropertyChanged), Model_PropertyChanged);
        }

        SchedulePropertiesTabSelection();
    }

    private void SchedulePropertiesTabSelection()
    {
        if (_tabSelectionSyncPending)
        {
            return;
        }

        _tabSelectionSyncPending = true;

        // Loaded priority lets pending data binding and render work run first, so tab visibility
        // reflects the current component before matching.
        Dispatcher.BeginInvoke(() =>
        {
            try
            {
                // A tab qualifies only if it is visible, its header text equals
                // SelectedPropertiesTab and that text is in AvailablePropertiesTabs. If
                // SelectedPropertiesTab is "Events" but that tab is collapsed, the result is null
                // and the selection is cleared.
                var visibleTab = tabControl.Items
                    .OfType<Telerik.Windows.Controls.RadTabItem>()
                    .FirstOrDefault(tab => tab.Visibility == Visibility.Visible &&
                        tab.Header?.ToString() == Model?.SelectedPropertiesTab &&
                        Model?.AvailablePropertiesTabs.Contains(tab.Header?.ToString()) == true);
                tabControl.SelectedItem = visibleTab;
                // Marks the sync as done for this component, which re-enables write-back of user
                // tab clicks.
                _synchronizedComponent = Model?.CurrentLogicComponent;
            }
            finally
            {
                // Cleared in finally so a failed sync does not block all later requests.
                _tabSelectionSyncPending = false;
            }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Any of these can change which tab should be shown, so the tab selection is recomputed.
        if (e.PropertyName is nameof(LogicComponentViewModel.CurrentLogicComponent) or
                              nameof(LogicComponentViewModel.AvailablePropertiesTabs) or
                              nameof(LogicComponentViewModel.SelectedPropertiesTab))
        {
            SchedulePropertiesTabSelection();
        }

        if (e.PropertyName != nameof(LogicComponentViewModel.SelectedPropertiesFocusTarget))
        {
            return;
        }

        // Background priority is lower than Loaded, so a queued tab sync runs first and the target
        // control sits on the selected tab before focus is moved.
        Dispatcher.BeginInvoke(FocusSelectedPropertiesTarget, System.Windows.Threading.DispatcherPriority.Background);
    }

    private void FocusSelectedPropertiesTarget()
    {
        if (Model == null)
        {
            return;
        }

        // None and any other value fall through without moving focus.
        switch (Model.SelectedPropertiesFocusTarget)
        {
            case Types.LogicPropertiesFocusTarget.Name:
                FocusNameField();
                break;
            case Types.LogicPropertiesFocusTarget.SolvedConditions:
                FocusSolvedConditions();
                break;
            case Types.LogicPropertiesFocusTarget.GameHostNote:
                FocusGameHostNote();
                break;
            case Types.LogicPropertiesFocusTarget.Events:
                FocusEvents();
                break;
        }

        // Resetting after handling means a later request for the same target is again a change
        // that raises PropertyChanged.
        Model.SelectedPropertiesFocusTarget = Types.LogicPropertiesFocusTarget.None;
    }

    private void FocusSolvedConditions()
    {
        // Picks the first condition only when none is selected, so an existing selection is kept.
        if (conditionsListBox.Items.Count > 0 && conditionsListBox.SelectedItem == null)
        {
            conditionsListBox.SelectedIndex = 0;
        }

        conditionsListBox.Focus();
    }

    private void FocusNameField()
    {
        nameTextBox.Focus();
        // Selecting all lets typing replace the current text.
        nameTextBox.SelectAll();
    }

    private void FocusGameHostNote()
    {
        solutionNoteTextBox.Focus();
        solutionNoteTextBox.SelectAll();
    }

    private void FocusEvents()
    {
        if (eventsListBox.Items.Count > 0 && eventsListBox.SelectedItem == null)
        {
            eventsListBox.SelectedIndex = 0;
        }

        eventsListBox.Focus();
    }

    private void NewConditionButton_Click(object sender, RoutedEventArgs e)
    {
        // Created before the dialog but added to SolvedConditions only when the dialog returns
        // true; on cancel it is discarded.
        var condition = new DataModels.ConditionModel();
        var viewModel = new EditConditionViewModel(condition, _solvedObjectPickerState);
        EditConditionDialog dialog = new EditConditionDialog(viewModel)
            { Owner = System.Windows.Application.Current.MainWindow };
        if (dialog.ShowDialog() == true)
        {
            // A null old id with the condition's id as the new one tells UpdateObjectsToMonitor
            // that an object was added.
            Model.CurrentLogicComponent?.SolvedConditions.Add(condition);
            conditionsListBox.SelectedItem = condition;

            //Monitored objects
            Model.CurrentLogicComponent?.UpdateObjectsToMonitor(null, condition.ObjectId);
        }
    }

    private void EditConditionButton_Click(object sender, RoutedEventArgs e)
    {
        if (conditionsListBox.SelectedItem is DataModels.ConditionModel condition)
        {
            // Read before the dialog so the old and new object ids can be passed as a pair
            // afterwards.
            var oldObjectId = condition.ObjectId;
            var viewModel = new EditConditionViewModel(condition, _solvedObjectPickerState);
            EditConditionDialog dialog = new EditConditionDialog(viewModel)
                { Owner = System.Windows.Application.Current.MainWindow };
            // On cancel the monitored objects are left unchanged.
            if (dialog.ShowDialog() == true)
            {
                //Monitored objects
                Model.CurrentLogicComponent?.UpdateObjectsToMonitor(oldObjectId, condition.ObjectId);
            }
        }
    }

    private void DeleteConditionButton_Click(object sender, RoutedEventArgs e)
    {
        if (conditionsListBox.SelectedItem is DataModels.ConditionModel condition)
        {
            // After removal, the condition's id is passed as old with an empty new id to drop it
            // from monitoring.
            Model.CurrentLogicComponent?.SolvedConditions.Remove(condition);

            //Monitored objects
            Model.CurrentLogicComponent?.UpdateObjectsToMonitor(condition.ObjectId, string.Empty);
        }

        // Cleared even when nothing was selected.
        conditionsListBox.SelectedItem = null;
    }

    private void EditScript_Click(object sender, RoutedEventArgs e)
    {
        if (Model.CurrentLogicComponent != null)
        {
            // Only sets the flag on the script model; nothing else is done here.
            Model.CurrentLogicComponent.ScriptModel.EditScript = true;
        }
    }

    private void ScriptCheckBox_Click(object sender, RoutedEventArgs e)
    {
        // InitScript runs only when the component uses a custom script once the click has been
        // handled.
        if (Model.CurrentLogicComponent != null && Model.CurrentLogicComponent.UseCustomScript)
        {
            Model.CurrentLogicComponent.ScriptModel.InitScript();
        }
    }

    private void ClearOutputIdButton_Click(object sender, RoutedEventArgs e)
    {
        if (Model.CurrentLogicComponent != null)
        {
            Model.CurrentLogicComponent.OutputId = null;
        }
    }
    private void ClearInputIdButton_Click(object sender, RoutedEventArgs e)
    {
        if (Model.CurrentLogicComponent != null)
        {
            Model.CurrentLogicComponent.InputId = null;
        }
    }

    private void EditMonitoringButton_Click(object sender, RoutedEventArgs e)
    {
        if (Model.CurrentLogicComponent != null)
        {
            EditMonitoringObjectViewModel vm = new EditMonitoringObjectViewModel(Model.CurrentLogicComponent, _monitorObjectPickerState);
            EditMonitoringObjectsDialog dialog = new EditMonitoringObjectsDialog(vm);
            dialog.Owner = System.Windows.Application.Current.MainWindow;
            dialog.ShowDialog();
            // Runs after the dialog closes whatever its result, so the monitored list is always
            // replaced by the dialog's selected ids.
            Model.CurrentLogicComponent.ObjectsToMonitor.Clear();
            Model.CurrentLogicComponent.ObjectsToMonitor.AddMultiple(vm.SelectedObjectIds.Select(obj => obj.Id));
        }
    }

    private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged also bubbles from nested selectors such as the list boxes, so only
        // events raised by tabControl itself count, and only outside a pending sync for the
        // component already synchronized.
        if (ReferenceEquals(e.OriginalSource, tabControl) && !_tabSelectionSyncPending &&
            Model != null && ReferenceEquals(_synchronizedComponent, Model.CurrentLogicComponent))
        {
            // Only visible tabs whose header is in AvailablePropertiesTabs are stored, matching
            // the rule the deferred sync uses.
            if (tabControl.SelectedItem is Telerik.Windows.Controls.RadTabItem { Visibility: Visibility.Visible } tab &&
                Model.AvailablePropertiesTabs.Contains(tab.Header?.ToString()))
            {
                Model.SelectedPropertiesTab = tab.Header?.ToString();
            }
        }
    }

    private void ClearImageButton_Click(object sender, RoutedEventArgs e)
    {
        if (Model?.CurrentLogicComponent != null)
        {
            Model.CurrentLogicComponent.SelectedSolutionImage = null;
        }
    }

    private void ConditionsListBox_Loaded(object sender, RoutedEventArgs e)
    {
        // Selects the first condition whenever the list box loads, replacing any earlier
        // selection.
        if (conditionsListBox.Items.Count > 0)
        {
            conditionsListBox.SelectedIndex = 0;
        }
    }

    private void AddImageButton_Click(object sender, RoutedEventArgs e)
    {
        if (Model?.CurrentLogicComponent != null)
        {
            // Only the first imported file is used; a null or empty import leaves the current
            // image unchanged.
            var fileName = MediaManager.Instance.ImageDirectory.ImportFiles()?.FirstOrDefault();
            if (fileName != null)
            {
                Model.CurrentLogicComponent.SelectedSolutionImage = fileName;
            }
        }
    }

    /// <summary>
    /// Each radio button handler below writes one fixed enum value to the component; they do
    /// nothing while no component is current.
    /// </summary>
    private void UnsolvedRadioButton_Checked(object sender, RoutedEventArgs e)
    {
        if (Model?.CurrentLogicComponent != null)
        {
            Model.CurrentLogicComponent.StartCondition = ErcBasics.Types.StartConditionType.Unsolved;
        }
    }
    private void SolvedRadioButton_Checked(object sender, RoutedEventArgs e)
    {
        if (Model?.CurrentLogicComponent != null)
        {
            Model.CurrentLogicComponent.StartCondition = ErcBasics.Types.StartConditionType.Solved;
        }
    }
    private void DontCareRadioButton_Checked(object sender, RoutedEventArgs e)
    {
        if (Model?.CurrentLogicComponent != null)
        {
            Model.CurrentLogicComponent.StartCondition = ErcBasics.Types.StartConditionType.DontCare;
        }
    }

    private void ResetDefaultIsOnRadioButton_Checked(object sender, RoutedEventArgs e)
    {
        if (Model?.CurrentLogicComponent != null)
        {
            Model.CurrentLogicComponent.ResetDefault = ErcBasics.Types.SwitchDefaultType.IsOn;
        }
    }

    private void ResetDefaultIsOffRadioButton_Checked(object sender, RoutedEventArgs e)
    {
        if (Model?.CurrentLogicComponent != null)
        {
            Model.CurrentLogicComponent.ResetDefault = ErcBasics.Types.SwitchDefaultType.IsOff;
        }
    }

    private void ResetDefaultIsUnchangedRadioButton_Checked(object sender, RoutedEventArgs e)
    {
        if (Model?.CurrentLogicComponent != null)
        {
            Model.CurrentLogicComponent.ResetDefault = ErcBasics.Types.SwitchDefaultType.IsUnchanged;
        }
    }

    private void StartDefaultIsOnRadioButton_Checked(object sender, RoutedEventArgs e)
    {
        if (Model?.CurrentLogicComponent != null)
        {
            Model.CurrentLogicComponent.StartDefault = ErcBasics.Types.SwitchDefaultType.IsOn;
        }
    }

    private void StartDefaultIsOffRadioButton_Checked(object sender, RoutedEventArgs e)
    {
        if (Model?.CurrentLogicComponent != null)
        {
            Model.CurrentLogicComponent.StartDefault = ErcBasics.Types.SwitchDefaultType.IsOff;
        }
    }

    private void StartDefaultIsUnchangedRadioButton_Checked(object sender, RoutedEventArgs e)
    {
        if (Model?.CurrentLogicComponent != null)
        {
            Model.CurrentLogicComponent.StartDefault = ErcBasics.Types.SwitchDefaultType.IsUnchanged;
        }
    }

    private void PulseLock_Checked(object sender, RoutedEventArgs e)
    {
        // Only a zero duration is replaced: 0 becomes 250 ms, and a value such as 500 is kept when
        // pulse lock is checked again.
        if (Model?.CurrentLogicComponent != null && 
            Model.CurrentLogicComponent.LockPulseDurationMs == 0)
        {
            //Set default when first changing to pulse lock
            Model.CurrentLogicComponent.LockPulseDurationMs = 250;
        }
    }

    private void DoorPositionReady_Checked(object sender, RoutedEventArgs e)
    {
        if (Model?.CurrentLogicComponent != null &&
            sender is RadioButton rb &&
            Enum.TryParse<ErcBasics.Types.DoorPositionConditionType>(rb.Tag as string, out var result))
        {
            Model.CurrentLogicComponent.DoorPositionCondition = result;
        }
    }

    private void NewEventButton_Click(object sender, RoutedEventArgs e)
    {
        // All three event handlers do nothing while logic editing is disabled.
        if (!RoomDirector.Instance.LogicEditEnabled)
        {
            return;
        }

        if (Model?.CurrentLogicComponent != null)
        {
            // The component creates the event, but the event is added to Events only if the dialog
            // leaves it with at least one condition; the dialog result is not checked.
            var eventModel = Model.CurrentLogicComponent.CreateOnConditionEvent();
            var eventViewModel = new EventViewModel(eventModel);
            var dialog = new EditEventConditionsDialog(eventViewModel)
                { Owner = System.Windows.Application.Current.MainWindow };
            dialog.ShowDialog();
            if (eventModel.Conditions.Count > 0)
            {
                //Add condition event only if not empty
                Model.CurrentLogicComponent.Events?.Add(eventModel);
                eventsListBox.SelectedItem = eventModel;
            }
        }
    }

    private void EditEventButton_Click(object sender, RoutedEventArgs e)
    {
        if (!RoomDirector.Instance.LogicEditEnabled)
        {
            return;
        }

        if (Model?.CurrentLogicComponent != null)
        {
            // Only on-condition events can be edited or deleted here; other event types are
            // ignored.
            if (eventsListBox.SelectedItem is DataModels.EventModel eventModel &&
                eventModel.EventType == ErcBasics.Types.EventType.OnCondition)
            {
                var eventViewModel = new EventViewModel(eventModel);
                var dialog = new EditEventConditionsDialog(eventViewModel)
                    { Owner = System.Windows.Application.Current.MainWindow };
                dialog.ShowDialog();
                // An event left with no conditions after editing is removed, so Events never keeps
                // an empty on-condition event.
                if (eventModel.Conditions.Count == 0)
                {
                    //Remove condition event if empty
                    Model.CurrentLogicComponent.Events?.Remove(eventModel);
                    eventsListBox.SelectedItem = null;
                }
            }
        }
    }

    private void DeleteEventButton_Click(object sender, RoutedEventArgs e)
    {
        if (!RoomDirector.Instance.LogicEditEnabled)
        {
            return;
        }

        if (Model?.CurrentLogicComponent != null)
        {
            if (eventsListBox.SelectedItem is DataModels.EventModel eventModel &&
                eventModel.EventType == ErcBasics.Types.EventType.OnCondition)
            {
                // The selection is cleared after removal so the deleted event is not left
                // selected.
                Model.CurrentLogicComponent?.Events.Remove(eventModel);
                eventsListBox.SelectedItem = null;
            }
        }
    }

}
