/*
 * Keeps the editor state for a room's logic components: three view-facing collections for locks,
 * switches and operations, and an item collection that mirrors the component shapes on a Telerik
 * RadDiagram. SetRoom turns the room's configuration into component models and loads the diagram
 * XML, whose shape and connection deserialization handlers bind shapes to those models by id.
 * SaveRoom writes the models, each component's incoming diagram arrows and the diagram XML back.
 * SetDiagram has to run before SetRoom, SaveRoom or CloseRoom, because those use the diagram field
 * without a null check. Selection, properties tabs, the effect sequence and script editor targets,
 * and skill-level validation of the arrows are exposed as notifying properties for the view.
 */
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.CoreConnection;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcDesigner.Services;
using Calvavio.ErcDesigner.Types;
using Calvavio.Logging;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Diagrams;
using Telerik.Windows.Diagrams.Core;

namespace Calvavio.ErcDesigner.ViewModels;

/// <summary>
/// PropertyChanged is raised by hand from each setter, and most setters skip the notification when
/// the value is unchanged.
/// </summary>
public class LogicComponentViewModel : INotifyPropertyChanged
{
    private bool _editCommandSequence;

    /// <summary>
    /// Set by SetDiagram. ValidateDiagram, GetFlowLogicRelations and SelectLogicComponentInDiagram
    /// accept it being null, but the room load, save and close methods dereference it directly.
    /// </summary>
    private RadDiagram _logicDiagram;

    /// <summary>
    /// The viewport position and zoom are read from diagram metadata while SetRoom loads the XML,
    /// and are applied with BringIntoView once loading has finished.
    /// </summary>
    private double _savedZoomFactor;
    private Point _savedDiagramPosition;

    private string _validationResult;
    private LogicViewType _currentView;
    private LogicDockingTab _selectedDockingTab;
    private EffectSequenceTarget _effectSequenceEditorTarget;
    private LogicComponentModel _scriptEditorTarget;
    private LogicPropertiesFocusTarget _selectedPropertiesFocusTarget;
    private string _selectedPropertiesTab;
    private readonly PresentationType[] _presentationTypes;
    private readonly ObservableCollection<LogicComponentModel> _itemCollection;
    private readonly ObservableCollection<LogicComponentModel> _lockCollection;
    private readonly ObservableCollection<LogicComponentModel> _switchCollection;
    private readonly ObservableCollection<LogicComponentModel> _operationCollection;
    private LogicComponentModel _currentLogicComponent;
    /// <summary>
    /// These three flags are assigned in UpdateActiveCapabilities from the current component.
    /// </summary>
    private bool _isMonitoringApplicable;
    private bool _isReadyConditionApplicable;
    private bool _isDefaultsApplicable;
    /// <summary>
    /// This is non-null only while SetRoom loads the diagram XML. LogDiagram_ShapeDeserialized uses
    /// it to tell a room load, which binds the shape to an already built component by id, apart
    /// from any other deserialization.
    /// </summary>
    private List<LogicComponentModel> _loadedComponents;
    private ArrowPropertiesViewModel _currentArrow;

    internal const string ConditionalEffectsTab = "Conditional Effects";
    public event PropertyChangedEventHandler PropertyChanged;

    private void NotifyPropertyChanged([CallerMemberName] string propertyName = "") =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Pairs a component with the event whose sequence is being edited. Record value equality lets
    /// the target setter skip an assignment equal to the current target.
    /// </summary>
    public sealed record EffectSequenceTarget(LogicComponentModel Component, EventModel Event);

    public ObservableCollection<LogicComponentModel> ItemCollection => _itemCollection;
    public ObservableCollection<LogicComponentModel> LockCollection => _lockCollection;
    public ObservableCollection<LogicComponentModel> SwitchCollection => _switchCollection;
    public ObservableCollection<LogicComponentModel> OperationCollection => _operationCollection;
    /// <summary>
    /// Union drops a component that appears in more than one collection, using the type's default
    /// equality. The array is rebuilt on every access, so loops over it walk a snapshot even if the
    /// collections change meanwhile.
    /// </summary>
    private LogicComponentModel[] AllComponents => ItemCollection.Union(_lockCollection).Union(_switchCollection).Union(_operationCollection).ToArray();

    /// <summary>True when an effect sequence of any component plays the DMX scene with this reference.</summary>
    internal bool ReferencesDmxScene(string reference) => AllComponents.Any(component => component.Events.Any(e =>
        e.CommandSequenceModel.Commands.Any(command => command.IsPlayDmxSceneCommand && command.ParamAttribute == reference)));

    public PresentationType[] PresentationTypes => _presentationTypes;

    public static ObservableCollection<OutputModel> Outputs => RoomDirector.Instance.OutputViewModel.ItemCollection;
    public static ObservableCollection<InputModel> Inputs => RoomDirector.Instance.InputViewModel.ItemCollection;

    public static RoomDirector RoomDirector => RoomDirector.Instance;
    public static DirectoryHandler ImageDirectory => MediaManager.Instance.ImageDirectory;

    static LogicComponentViewModel()
    {
    }

    /// <summary>
    /// On Remove or Replace, editors that pointed at a removed component are closed first. The
    /// removed component's id is then stripped from every event's command sequence. A removed
    /// component whose id is still present in any collection, for example after a Replace that puts
    /// back an item with the same id, keeps its references.
    /// </summary>
    private void EffectTargetCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        CheckRemovedEditorTargets(sender, e);
        // Add, Move and Reset carry no removed items to clean up, and OldItems is checked because
        // the loop below enumerates it.
        if (e.Action is not (NotifyCollectionChangedAction.Remove or NotifyCollectionChangedAction.Replace) || e.OldItems == null) return;

        LogicComponentModel[] allComponents = AllComponents;

        //Cleanup deleted Objects from CommandSequences
        foreach (LogicComponentModel removed in e.OldItems.OfType<LogicComponentModel>())
        {
            if (allComponents.Any(component => component.Id == removed.Id)) continue;
            foreach (LogicComponentModel logicComponent in allComponents)
                foreach (EventModel ev in logicComponent.Events)
                    ev.CommandSequenceModel?.DeleteObject(removed.Id);
        }
    }

    /// <summary>
    /// The sender must be one of the ObservableCollection&lt;LogicComponentModel&gt; instances, or
    /// the cast throws.
    /// </summary>
    private void CheckRemovedEditorTargets(object sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action is not (NotifyCollectionChangedAction.Remove or NotifyCollectionChangedAction.Replace)) return;

        var collection = (ObservableCollection<LogicComponentModel>)sender;

        EffectSequenceTarget target = EffectSequenceEditorTarget;
        // The extra Contains check on the collection keeps the editor open when a Replace puts the
        // same component back.
        if (target is not null && e.OldItems.Contains(target.Component) && !collection.Contains(target.Component))
            EffectSequenceEditorTarget = null;

        LogicComponentModel scriptTarget = ScriptEditorTarget;
        if (scriptTarget is not null && e.OldItems.Contains(scriptTarget) && !collection.Contains(scriptTarget))
            ScriptEditorTarget = null;
    }

    /// <summary>
    /// The setter raises changes for both CurrentArrow and HasCurrentArrow, even when the same
    /// value is assigned again.
    /// </summary>
    public ArrowPropertiesViewModel CurrentArrow
    {
        get => _currentArrow;
        private set
        {
            _currentArrow = value;
            NotifyPropertyChanged(nameof(CurrentArrow));
            NotifyPropertyChanged(nameof(HasCurrentArrow));
        }
    }

    public bool HasCurrentArrow => CurrentArrow is not null;

    /// <summary>
    /// Each selection wraps the connection's stored CfgDependency in a new view model, and null
    /// clears the arrow. The label handler captures this connection, so a label edited in the panel
    /// changes this arrow's caption and reruns validation.
    /// </summary>
    internal void SelectArrow(RadDiagramConnection connection)
    {
        CurrentArrow = connection is null ? null : new ArrowPropertiesViewModel(GetArrowConfiguration(connection));
        if (CurrentArrow is not null)
            CurrentArrow.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(ArrowPropertiesViewModel.ArrowLabel))
                {
                    connection.Content = ((ArrowPropertiesViewModel)sender).ArrowLabel;
                    ValidateDiagram();
                }
            };
        // This runs after the view model exists so that it receives the room's current skill
        // levels. It also revalidates when the arrow was cleared.
        RefreshArrowSkillLevels();
    }

    /// <summary>
    /// Lazily attaches a CfgDependency to the connection's Tag, so later calls for the same
    /// connection return the same instance and edits to it persist until saving. A Tag holding any
    /// other type is replaced with an empty configuration.
    /// </summary>
    internal static CfgDependency GetArrowConfiguration(RadDiagramConnection connection)
    {
        if (connection.Tag is not CfgDependency dependency)
            connection.Tag = dependency = new CfgDependency();
        return dependency;
    }

    /// <summary>
    /// Pushes the room's skill-level setting into the selected arrow, if there is one, then
    /// validates, since a changed list can make existing arrow restrictions valid or invalid.
    /// </summary>
    internal void RefreshArrowSkillLevels()
    {
        CurrentArrow?.Refresh(RoomDirector.RoomSettingsViewModel.SkillLevels);
        ValidateDiagram();
    }

    public LogicComponentModel CurrentLogicComponent
    {
        get => _currentLogicComponent;
        set
        {
            // A component without a current event gets its first applicable event, and this also
            // happens when the same component is assigned again. A component with no applicable
            // events keeps null.
            if (value is { CurrentEvent: null })
                value.CurrentEvent = value.ApplicableEvents.FirstOrDefault();

            // The change handler moves from the old component to the new one, so ManualCompletion
            // changes keep the flags and tabs current. Selecting a component clears the arrow
            // selection, while assigning null leaves the arrow alone.
            if (value != _currentLogicComponent)
            {
                if (_currentLogicComponent != null) _currentLogicComponent.PropertyChanged -= CurrentLogicComponent_PropertyChanged;
                _currentLogicComponent = value;
                if (value != null) CurrentArrow = null;
                if (_currentLogicComponent != null) _currentLogicComponent.PropertyChanged += CurrentLogicComponent_PropertyChanged;
                UpdateActiveCapabilities();
                NotifyPropertyChanged();
            }
            else
                UpdateActiveCapabilities();
        }
    }

    private void CurrentLogicComponent_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Only ManualCompletion triggers a recompute, because it can change which tabs and flags
        // apply.
        if (e.PropertyName == nameof(LogicComponentModel.ManualCompletion)) UpdateActiveCapabilities();
    }

    /// <summary>
    /// Recomputes the flags and the tab list from the current component, which may be null;
    /// monitoring and defaults fall back to false. Reassigning the selected tab to itself runs the
    /// setter's check against the new list, so a tab the new component lacks falls back to its
    /// first tab.
    /// </summary>
    public void UpdateActiveCapabilities()
    {
        IsReadyConditionApplicable = LogicPropertiesPresentation.ShowsReadyConditions(_currentLogicComponent);
        IsMonitoringApplicable = _currentLogicComponent?.IsInteractiveTask ?? false;
        IsDefaultsApplicable = _currentLogicComponent?.IsLockOrSwitch ?? false;
        NotifyPropertyChanged(nameof(PrimaryPropertiesTab));
        NotifyPropertyChanged(nameof(AvailablePropertiesTabs));
        SelectedPropertiesTab = _selectedPropertiesTab;
    }

    public string PrimaryPropertiesTab => LogicPropertiesPresentation.PrimaryTab(CurrentLogicComponent);
    public IReadOnlyList<string> AvailablePropertiesTabs => LogicPropertiesPresentation.Tabs(CurrentLogicComponent);

    public bool IsReadyConditionApplicable
    {
        get => _isReadyConditionApplicable;
        set
        {
            if (value == _isReadyConditionApplicable) return;
            _isReadyConditionApplicable = value;
            NotifyPropertyChanged(nameof(IsReadyConditionApplicable));
        }
    }

    public bool IsMonitoringApplicable
    {
        get => _isMonitoringApplicable;
        set
        {
            if (value == _isMonitoringApplicable) return;
            _isMonitoringApplicable = value;
            NotifyPropertyChanged(nameof(IsMonitoringApplicable));
        }
    }

    public bool IsDefaultsApplicable
    {
        get => _isDefaultsApplicable;
        set
        {
            if (value == _isDefaultsApplicable)
                return;

            _isDefaultsApplicable = value;
            NotifyPropertyChanged(nameof(IsDefaultsApplicable));
        }
    }

    public bool EditCommandSequence
    {
        get => _editCommandSequence;
        set
        {
            if (_editCommandSequence != value)
            {
                _editCommandSequence = value;
                NotifyPropertyChanged(nameof(EditCommandSequence));
            }
        }
    }

    public LogicViewType CurrentView
    {
        get => _currentView;
        set
        {
            if (_currentView != value)
            {
                _currentView = value;
                // A view change always drops the arrow selection, which also sets HasCurrentArrow
                // to false.
                CurrentArrow = null;
                NotifyPropertyChanged(nameof(CurrentView));
            }
        }
    }

    public string SelectedPropertiesTab
    {
        get => _selectedPropertiesTab;
        set
        {
            // A tab that is not offered is replaced by the first offered tab, or by null when the
            // list is empty. For example, if only ConditionalEffectsTab is offered, any other
            // request selects it.
            IReadOnlyList<string> availableTabs = AvailablePropertiesTabs;
            if (!availableTabs.Contains(value))
                value = availableTabs.FirstOrDefault();

            if (_selectedPropertiesTab != value)
            {
                _selectedPropertiesTab = value;
                NotifyPropertyChanged(nameof(SelectedPropertiesTab));
            }
        }
    }

    public LogicDockingTab SelectedDockingTab
    {
        get => _selectedDockingTab;
        set
        {
            if (_selectedDockingTab != value)
            {
                _selectedDockingTab = value;
                NotifyPropertyChanged(nameof(SelectedDockingTab));
            }
        }
    }

    internal LogicDockingTab ActiveEditor { get; set; } = LogicDockingTab.Properties;

    /// <summary>
    /// Records compare by member values, so reopening the same component and event equals the
    /// current target and returns early, without committing edits or rebinding handlers.
    /// </summary>
    public EffectSequenceTarget EffectSequenceEditorTarget
    {
        get => _effectSequenceEditorTarget;
        private set
        {
            if (_effectSequenceEditorTarget == value)
                return;

            // Pending edits of the outgoing sequence are committed before the target changes. The
            // weak collection handler then moves to the new component's Events, so removing the
            // edited event closes the editor.
            EffectSequenceTarget previousTarget = _effectSequenceEditorTarget;
            if (previousTarget is not null)
            {
                previousTarget.Event.CommandSequenceModel?.TryCommitEdits();
                CollectionChangedEventManager.RemoveHandler(previousTarget.Component.Events, EditedEventsChanged);
            }

            _effectSequenceEditorTarget = value;
            if (value != null)
                CollectionChangedEventManager.AddHandler(value.Component.Events, EditedEventsChanged);

            NotifyPropertyChanged(nameof(EffectSequenceEditorTarget));
        }
    }

    /// <summary>
    /// Targets are compared by reference. The weak handler listens only to UseCustomScript on the
    /// edited component, so turning the custom script off closes the editor.
    /// </summary>
    public LogicComponentModel ScriptEditorTarget
    {
        get => _scriptEditorTarget;
        private set
        {
            if (ReferenceEquals(_scriptEditorTarget, value))
                return;

            if (_scriptEditorTarget is not null)
                PropertyChangedEventManager.RemoveHandler(_scriptEditorTarget, EditedScriptChanged, nameof(LogicComponentModel.UseCustomScript));

            _scriptEditorTarget = value;
            if (value is not null)
                PropertyChangedEventManager.AddHandler(value, EditedScriptChanged, nameof(LogicComponentModel.UseCustomScript));

            NotifyPropertyChanged(nameof(ScriptEditorTarget));
        }
    }

    /// <summary>
    /// Closes the effect sequence editor as soon as its event is no longer in the component's
    /// Events, whatever kind of change removed it.
    /// </summary>
    private void EditedEventsChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        EffectSequenceTarget target = EffectSequenceEditorTarget;
        if (target is not null && !target.Component.Events.Contains(target.Event))
            EffectSequenceEditorTarget = null;
    }

    /// <summary>
    /// Only a switch to false closes the editor. With no target the comparison is null == false,
    /// which is false, so nothing happens.
    /// </summary>
    private void EditedScriptChanged(object sender, PropertyChangedEventArgs e)
    {
        if (ScriptEditorTarget?.UseCustomScript == false)
            ScriptEditorTarget = null;
    }

    /// <summary>
    /// Does nothing without a current component, or for an event that is not applicable to it.
    /// Otherwise the event becomes the component's current event and the editor opens on it.
    /// </summary>
    internal void OpenEffectSequence(EventModel effectEvent)
    {
        LogicComponentModel component = CurrentLogicComponent;
        if (component is null || !component.ApplicableEvents.Contains(effectEvent)) return;

        component.CurrentEvent = effectEvent;
        EffectSequenceEditorTarget = new EffectSequenceTarget(component, effectEvent);
        OpenDockingTab(LogicDockingTab.EffectSequence);
    }

    /// <summary>
    /// Opens only for a component that can have a script and uses a custom one; a later change of
    /// UseCustomScript to false closes it again through EditedScriptChanged.
    /// </summary>
    internal void OpenScriptEditor()
    {
        LogicComponentModel component = CurrentLogicComponent;
        if (component is not { CanHaveScript: true, UseCustomScript: true })
            return;

        ScriptEditorTarget = CurrentLogicComponent;
        OpenDockingTab(LogicDockingTab.Script);
    }

    internal void CloseEffectSequence() => EffectSequenceEditorTarget = null;

    internal void CloseScriptEditor() => ScriptEditorTarget = null;

    internal void OpenProperties() => OpenDockingTab(LogicDockingTab.Properties);

    /// <summary>
    /// When the tab is already selected, the setter would not notify, so the change is raised by
    /// hand to let the view react to the request again.
    /// </summary>
    private void OpenDockingTab(LogicDockingTab tab)
    {
        if (SelectedDockingTab == tab)
        {
            NotifyPropertyChanged(nameof(SelectedDockingTab));
            return;
        }

        SelectedDockingTab = tab;
    }

    public LogicPropertiesFocusTarget SelectedPropertiesFocusTarget
    {
        get => _selectedPropertiesFocusTarget;
        set
        {
            if (_selectedPropertiesFocusTarget != value)
            {
                _selectedPropertiesFocusTarget = value;
                NotifyPropertyChanged(nameof(SelectedPropertiesFocusTarget));
            }
        }
    }

    public string ValidationResult
    {
        get => _validationResult;
        set
        {
            if (_validationResult != value)
            {
                _validationResult = value;
                NotifyPropertyChanged(nameof(ValidationResult));
            }
        }
    }

    /// <summary>
    /// Builds one LogicComponentModel per configured component, then loads the diagram.
    /// _loadedComponents must be set before _logicDiagram.Load, so that shape deserialization binds
    /// shapes to these models. It is cleared afterwards, so later deserialization creates new
    /// components.
    /// </summary>
    public void SetRoom(RoomModel roomModel)
    {
        List<LogicComponentModel> loadedComponents = [];
        _loadedComponents = loadedComponents;
        foreach (CfgLogicComponent cfgLogicComponent in roomModel.LogicConfiguration.LogicComponents)
        {
            // Commands without a type or without an object id are skipped. Attribute strings are
            // turned back into typed values by their data type, the reverse of
            // TypeHelper.ToStringAndType in SaveRoom.
            List<EventModel> events = cfgLogicComponent.Events.Select(ecfg =>
            {
                EventModel eventModel = new(ecfg.EventType, ecfg.ConditionId)
                {
                    CommandSequenceModel = new CommandSequenceModel(
                        ecfg.Commands.Where(cm => cm.CommandType != CommandType.None && !string.IsNullOrEmpty(cm.ObjectId)).Select(x =>
                                            new CommandModel(x.CommandType, x.ObjectId, x.PointInTime, x.MediaDuration, x.Attributes.Select(
                                                                                                                            a => new AttributeModel
                                                                                                                            {
                                                                                                                                Attribute = a.Name,
                                                                                                                                Value = TypeHelper.ToObject(a.Value, a.DataType)
                                                                                                                            })
                                                                                                                     )), ecfg.TimelineObjectOrder
                    )
                };
                // Conditions may be null or empty in the configuration, and either case leaves the
                // event's condition list as constructed.
                if (ecfg.Conditions != null && ecfg.Conditions.Length != 0)
                {
                    eventModel.Conditions.AddRange(ecfg.Conditions.Select(c => new ConditionModel { ConditionOperator = c.ConditionOperator, ObjectId = c.ObjectId, Value = c.Value }));
                }
                return eventModel;
            }).ToList();
            // BuildFullEventList removes each event it keeps from events, so what remains are
            // events the presentation type has no slot for; they are logged and not loaded. For
            // example, a Lock configured with a TaskStarted event keeps LockOpened and LockClosed
            // and logs the TaskStarted.
            List<EventModel> fullEventList = BuildFullEventList(events, cfgLogicComponent.PresentationType, cfgLogicComponent.Id);
            if (events.Any()) TraceLog.Warning("Remaining events detected. LogicComponent: " + cfgLogicComponent.Id);

            // The int casts truncate durations to whole seconds or milliseconds, so 90.7 s becomes
            // 90, while SolvedDelaySeconds keeps its fraction.
            LogicComponentModel logicComponent = new(cfgLogicComponent.Id, cfgLogicComponent.PresentationType, fullEventList.ToArray(), cfgLogicComponent.StartCondition)
            {
                Name = cfgLogicComponent.Title,
                EstimatedDurationSeconds = (int)cfgLogicComponent.Duration.TotalSeconds,
                SolvedDelaySeconds = cfgLogicComponent.SolvedDelay.TotalSeconds,
                SolvedConditionMatch = cfgLogicComponent.SolvedConditionMatch,
                AbsoluteDurationSeconds = (int)cfgLogicComponent.ExperienceDuration.TotalSeconds,
                IsCalculatedDuration = cfgLogicComponent.CalculatedExperienceDuration,
                OutputId = cfgLogicComponent.OutputId,
                Group = cfgLogicComponent.Group,
                Subgroup = cfgLogicComponent.Subgroup,
                LockType = cfgLogicComponent.LockType,
                SwitchType = cfgLogicComponent.SwitchType,
                LockPulseDurationMs = (int)cfgLogicComponent.LockPulseDuration.TotalMilliseconds,
                InputId = cfgLogicComponent.InputId,
                DoorPositionCondition = cfgLogicComponent.DoorPositionCondition,
                ShowTriggerGameRunning = cfgLogicComponent.ShowTriggerGameRunning,
                ShowTriggerGameStopped = cfgLogicComponent.ShowTriggerGameStopped,
                TriggersOnGameFail = cfgLogicComponent.TriggersOnGameFail,
                TriggersOnGameTime = cfgLogicComponent.TriggersOnGameTime,
                TriggerTime = cfgLogicComponent.TriggerTime,
                ManualCompletion = cfgLogicComponent.ManualCompletion,
                ActionPerformedBy = cfgLogicComponent.ActionPerformedBy,
                ConfirmationInstruction = cfgLogicComponent.ConfirmationInstruction,
                SelectedSolutionImage = cfgLogicComponent.SolutionImage,
                SolutionNote = cfgLogicComponent.SolutionNote,
                ResetDefault = cfgLogicComponent.ResetDefault,
                StartDefault = cfgLogicComponent.StartDefault
            };
            logicComponent.ScriptModel.Script = cfgLogicComponent.Script;
            logicComponent.UseCustomScript = cfgLogicComponent.UseCustomScript;
            logicComponent.SolvedConditions.AddRange(cfgLogicComponent.SolvedConditions.Select(s => new ConditionModel { ObjectId = s.ObjectId, Value = s.Value, ConditionOperator = s.ConditionOperator }));
            logicComponent.ObjectsToMonitor.AddRange(cfgLogicComponent.MonitoringObjects);
            loadedComponents.Add(logicComponent);
        }

        // Only locks, switches and operations go into these collections here. Components of other
        // types reach ItemCollection through the diagram's shapes, via LogicDiagram_ItemsChanged.
        _lockCollection.AddRange(_loadedComponents.Where(lc => lc.PresentationType == PresentationType.Lock));
        _switchCollection.AddRange(_loadedComponents.Where(lc => lc.PresentationType == PresentationType.Switch));
        _operationCollection.AddRange(_loadedComponents.Where(lc => lc.PresentationType == PresentationType.Operation));

        if (roomModel.LogicConfiguration.Diagram != null)
        {
            string xml = roomModel.LogicConfiguration.Diagram.XmlDiagram;
            // While loading, the deserialization handlers registered in SetDiagram fill in the
            // saved viewport, bind shapes to the loaded components and restore arrow
            // configurations.
            _logicDiagram.Load(xml);
            // Every loaded connection is drawn as a Bezier curve and gets its label from the
            // stored arrow configuration.
            foreach (RadDiagramConnection connection in _logicDiagram.Connections.OfType<RadDiagramConnection>())
            {
                connection.ConnectionType = ConnectionType.Bezier;
                connection.BezierTension = 1.0;
                connection.Content = new ArrowPropertiesViewModel(GetArrowConfiguration(connection)).ArrowLabel;
            }
            // Uses the position and zoom read from the metadata during Load; the zoom keeps its
            // previous value when the metadata had none.
            _logicDiagram.BringIntoView(_savedDiagramPosition, _savedZoomFactor, true);
        }
        _loadedComponents = null;

        // Each system state is added only when no System component with that id came from the
        // diagram, so a room without a stored diagram gets all three at their default positions.
        CheckSystemStateAvailable("RoomStart", "Room Start", new Point(150, 50));
        CheckSystemStateAvailable("GameStart", "Game Start", new Point(150, 150));
        CheckSystemStateAvailable("GameFinish", "Game Finish", new Point(150, 250));
        ValidateDiagram();
    }

    /// <summary>
    /// Once the shape is added, the new component reaches ItemCollection through
    /// LogicDiagram_ItemsChanged. The shape refuses copy, cut, paste and delete, and its component
    /// starts with no events.
    /// </summary>
    public void CheckSystemStateAvailable(string id, string name, Point initialPosition)
    {
        if (ItemCollection.Any(lc => lc.PresentationType == PresentationType.System && lc.Id == id))
            return;

        LogicComponentModel component = new(id, PresentationType.System, [], StartConditionType.DontCare)
        {
            Name = name
        };
        RadDiagramShape shape = new()
        {
            Content = component,
            AllowCopy = false,
            AllowCut = false,
            AllowPaste = false,
            AllowDelete = false,
            Width = 70,
            Height = 70
        };
        _logicDiagram.AddShape(shape, CommonShapeType.Default, initialPosition, false);
    }

    /// <summary>
    /// The shape is matched by reference to its component, and nothing happens when no shape shows
    /// it.
    /// </summary>
    public void SelectLogicComponentInDiagram(LogicComponentModel component)
    {
        if (_logicDiagram is null || component is null)
            return;

        RadDiagramShape shape = _logicDiagram.Items.OfType<RadDiagramShape>().FirstOrDefault(item => item.Content == component);
        if (shape is null)
            return;

        _logicDiagram.SelectedItem = shape;
    }

    /// <summary>
    /// Closes the editors first so the effect sequence commits its edits, then empties the diagram
    /// and the three collections. ItemCollection is not cleared here; it changes only through
    /// LogicDiagram_ItemsChanged.
    /// </summary>
    public void CloseRoom()
    {
        CloseEffectSequence();
        CloseScriptEditor();

        _logicDiagram.Clear();
        _lockCollection.Clear();
        _switchCollection.Clear();
        _operationCollection.Clear();
        CurrentLogicComponent = null;
        CurrentArrow = null;
        CurrentView = LogicViewType.LogicView;
    }

    /// <summary>
    /// Validates first so that HasValidationErrors and ValidationResult match the saved state. Each
    /// component's open custom script is saved before its text is read.
    /// </summary>
    internal void SaveRoom(RoomModel roomModel)
    {
        ValidateDiagram();

        List<CfgLogicComponent> components = [];
        foreach (LogicComponentModel item in AllComponents)
        {
            SaveOpenScript(item);
            // A component's dependencies are the arrows that point at it from another component.
            // Each one becomes a new CfgDependency holding the source id and a copy of the arrow's
            // skill-level list.
            CfgDependency[] dependencies = _logicDiagram.Connections
                .Where(cn => (cn.Target as IDiagramItem)?.Content == item)
                .Where(cn => (cn.Source as IDiagramItem)?.Content is LogicComponentModel)
                .OfType<RadDiagramConnection>()
                .Select(cn =>
                {
                    CfgDependency skillLevels = GetArrowConfiguration(cn);
                    return new CfgDependency
                    {
                        ReferenceId = ((cn.Source as IDiagramItem).Content as LogicComponentModel).Id,
                        LimitSkillLevels = skillLevels.LimitSkillLevels,
                        SkillLevels = skillLevels.SkillLevels.ToArray()
                    };
                })
                .ToArray();

            // Fields that do not apply are blanked: the output id for virtual components, the
            // input id for anything but a lock, the door condition without one, the pulse duration
            // unless the lock is mechanical, and the script unless a custom one is used. Locks and
            // switches that are not virtual are saved with no events.
            components.Add(new CfgLogicComponent
            {
                Id = item.Id,
                Group = item.Group,
                Subgroup = item.Subgroup,
                Title = item.Name,
                PresentationType = item.PresentationType,
                StartCondition = item.StartCondition,
                StartDefault = item.StartDefault,
                ResetDefault = item.ResetDefault,
                Duration = TimeSpan.FromSeconds(item.EstimatedDurationSeconds),
                SolvedDelay = TimeSpan.FromSeconds(item.SolvedDelaySeconds),
                SolvedConditionMatch = item.SolvedConditionMatch,
                ExperienceDuration = TimeSpan.FromSeconds(item.AbsoluteDurationSeconds),
                CalculatedExperienceDuration = item.IsCalculatedDuration,
                OutputId = item.IsVirtual ? null : item.OutputId,
                LockType = item.LockType,
                SwitchType = item.SwitchType,
                InputId = item.IsLock ? item.InputId : null,
                DoorPositionCondition = item.HasDoorPositionCondition ? item.DoorPositionCondition : DoorPositionConditionType.None,
                LockPulseDuration = TimeSpan.FromMilliseconds(item.LockType == LockType.Mechanical ? item.LockPulseDurationMs : 0),
                ShowTriggerGameRunning = item.ShowTriggerGameRunning,
                ShowTriggerGameStopped = item.ShowTriggerGameStopped,
                TriggersOnGameFail = item.TriggersOnGameFail,
                TriggersOnGameTime = item.TriggersOnGameTime,
                TriggerTime = item.TriggerTime,
                Dependencies = dependencies,
                SolvedConditions = item.SolvedConditions.Select(sc => new CfgCondition
                {
                    ObjectId = sc.ObjectId,
                    Value = sc.Value,
                    ConditionOperator = sc.ConditionOperator
                }).ToArray(),
                MonitoringObjects = item.ObjectsToMonitor.ToArray(),
                ManualCompletion = item.ManualCompletion,
                ActionPerformedBy = item.ActionPerformedBy,
                ConfirmationInstruction = string.IsNullOrWhiteSpace(item.ConfirmationInstruction) ? null : item.ConfirmationInstruction,
                UseCustomScript = item.UseCustomScript,
                Script = item.UseCustomScript ? item.ScriptModel.Script : string.Empty,
                SolutionImage = item.SelectedSolutionImage,
                SolutionNote = item.SolutionNote,
                Events = (item is { IsLockOrSwitch: true, IsVirtual: false } ? Enumerable.Empty<EventModel>() : item.Events).Select(e => new CfgEvent
                {
                    EventType = e.EventType,
                    ConditionId = e.ConditionId,
                    TimelineObjectOrder = e.CommandSequenceModel.TimelineObjectOrder.ToArray(),
                    Commands = e.CommandSequenceModel.Commands.Select(c => new CfgCommand
                    {
                        CommandType = c.CommandInfo.CommandType,
                        ObjectId = c.ObjectId,
                        PointInTime = c.CommandPointInTime,
                        MediaDuration = c.MediaDuration,
                        Attributes = c.GetAttributes().Select(at =>
                        {
                            // ToStringAndType returns the text and reports the data type through
                            // out, and SetRoom later passes that pair back to ToObject.
                            DataType dataType;
                            return new CfgAttribute
                            {
                                Name = at.Attribute,
                                Value = TypeHelper.ToStringAndType(at.Value, out dataType),
                                DataType = dataType
                            };
                        }).ToArray()
                    }).ToArray(),
                    Conditions = (e.Conditions ?? Enumerable.Empty<ConditionModel>())
                        .Select(c => new CfgCondition { ObjectId = c.ObjectId, Value = c.Value, ConditionOperator = c.ConditionOperator }).ToArray()
                }).ToArray()
            });
        }

        roomModel.LogicConfiguration.LogicComponents = components.ToArray();
        // The diagram XML is replaced only while logic editing is enabled or when the room has no
        // diagram yet; otherwise the stored diagram is kept.
        if (RoomDirector.Instance.LogicEditEnabled || roomModel.LogicConfiguration.Diagram == null)
        {
            roomModel.LogicConfiguration.Diagram = new CfgDiagram { XmlDiagram = _logicDiagram.Save() };
        }
    }

    internal void SaveOpenScripts()
    {
        foreach (LogicComponentModel item in AllComponents)
            SaveOpenScript(item);
    }

    /// <summary>
    /// Asks the script model to save only when a custom script is in use and currently being
    /// edited.
    /// </summary>
    private static void SaveOpenScript(LogicComponentModel item)
    {
        if (item.UseCustomScript && item.ScriptModel.EditScript)
            item.ScriptModel?.RequestSaveScript();
    }

    /// <summary>
    /// Builds the events in a fixed order for each presentation type, taking matching events out of
    /// existingEvents and adding empty ones for missing slots, then appends every OnCondition
    /// event. For example, a Lock given [LockOpened, OnCondition, OnCondition, TaskStarted] yields
    /// [LockOpened, empty LockClosed, OnCondition, OnCondition], leaving [TaskStarted] in
    /// existingEvents.
    /// </summary>
    private static List<EventModel> BuildFullEventList(List<EventModel> existingEvents, PresentationType presentationType, string id)
    {
        List<EventModel> allEvents = [];
        switch (presentationType)
        {
            case PresentationType.Video:
                AddOptionalEvents(existingEvents, allEvents, EventType.TaskStarted);
                AddOptionalEvents(existingEvents, allEvents, EventType.TaskEnded);
                break;
            case PresentationType.Puzzle:
            case PresentationType.Action:
            case PresentationType.Experience:
                AddOptionalEvents(existingEvents, allEvents, EventType.TaskStarted);
                AddOptionalEvents(existingEvents, allEvents, EventType.TaskEnded);
                AddOptionalEvents(existingEvents, allEvents, EventType.SolutionFocus);
                AddOptionalEvents(existingEvents, allEvents, EventType.TaskCancelled);
                break;
            case PresentationType.Informative:
                AddOptionalEvents(existingEvents, allEvents, EventType.TaskStarted);
                break;
            case PresentationType.Lock:
                AddOptionalEvents(existingEvents, allEvents, EventType.LockOpened);
                AddOptionalEvents(existingEvents, allEvents, EventType.LockClosed);
                break;
            case PresentationType.Switch:
                AddOptionalEvents(existingEvents, allEvents, EventType.LockOpened);
                AddOptionalEvents(existingEvents, allEvents, EventType.LockClosed);
                break;
            case PresentationType.System:
                AddOptionalEvents(existingEvents, allEvents, EventType.TaskStarted);
                // Among system states, only RoomStart gets a SolutionFocus slot.
                if (id == "RoomStart") AddOptionalEvents(existingEvents, allEvents, EventType.SolutionFocus);
                break;
            case PresentationType.Operation:
                AddOptionalEvents(existingEvents, allEvents, EventType.LockOpened);
                break;
        }
        // Conditional effects belong to every type; the others left over are reported and dropped.
        allEvents.AddRange(existingEvents.Where(evt => evt.EventType == EventType.OnCondition));
        existingEvents.RemoveAll(evt => evt.EventType == EventType.OnCondition);
        // SetPresentationType is called on every kept event, including the empty ones created for
        // missing slots.
        allEvents.ForEach(evt => evt.SetPresentationType(presentationType));

        return allEvents;
    }

    /// <summary>
    /// Moves every event of the given type, in order, from events to allEvents. When there are
    /// none, it adds an empty event with no condition id, except for TaskCancelled, which stays
    /// absent unless it was configured.
    /// </summary>
    private static void AddOptionalEvents(List<EventModel> events, List<EventModel> allEvents, EventType eventType)
    {
        EventModel[] eventsToAdd = events.Where(evt => evt.EventType == eventType).ToArray();
        if (eventsToAdd.Length != 0)
        {
            foreach (EventModel eventToAdd in eventsToAdd)
            {
                allEvents.Add(eventToAdd);
                events.Remove(eventToAdd);
            }
        }
        else
        {
            if (eventType != EventType.TaskCancelled)
            {
                allEvents.Add(new EventModel(eventType, null) { CommandSequenceModel = new CommandSequenceModel() });
            }
        }
    }

    /// <summary>
    /// Registers the serialization and item handlers on the given diagram; each call adds them
    /// again to whatever diagram is passed.
    /// </summary>
    internal void SetDiagram(RadDiagram radDiagram)
    {
        _logicDiagram = radDiagram;
        // The arrow's skill-level configuration is stored as JSON under the ArrowSkillLevels key
        // of each connection's serialized data.
        _logicDiagram.ConnectionSerialized += (_, e) => e.SerializationInfo["ArrowSkillLevels"] = JsonSerializer.Serialize(GetArrowConfiguration((RadDiagramConnection)e.Connection));
        _logicDiagram.ConnectionDeserialized += (_, e) =>
        {
            var connection = (RadDiagramConnection)e.Connection;
            // A connection without stored skill levels keeps its Tag, and GetArrowConfiguration
            // supplies an empty configuration for the label when no CfgDependency is attached.
            if (e.SerializationInfo["ArrowSkillLevels"] is string skillLevels && !string.IsNullOrWhiteSpace(skillLevels))
                connection.Tag = JsonSerializer.Deserialize<CfgDependency>(skillLevels);
            connection.Content = new ArrowPropertiesViewModel(GetArrowConfiguration(connection)).ArrowLabel;
        };
        _logicDiagram.ShapeSerialized += LogicDiagram_ShapeSerialized;
        _logicDiagram.ShapeDeserialized += LogDiagram_ShapeDeserialized;
        _logicDiagram.Serialized += LogicDiagram_Serialized;
        _logicDiagram.Deserialized += LogicDiagram_Deserialized;
        _logicDiagram.MetadataSerialized += LogicDiagram_MetadataSerialized;
        _logicDiagram.MetadataDeserialized += LogicDiagram_MetadataDeserialized;
        _logicDiagram.ItemsChanged += LogicDiagram_ItemsChanged;
    }

    /// <summary>
    /// True when the Logic Diagram contains at least one configuration error.
    /// Populated by ValidateDiagram.
    /// </summary>
    public bool HasValidationErrors { get; private set; }

    /// <summary>
    /// Collects the game tasks and the arrows between component shapes, and passes them with the
    /// room's skill levels to LogicChainValidator. The setting is a comma-separated string: "Easy,
    /// Hard,," gives Easy and Hard after trimming and dropping empty entries, and null gives an
    /// empty array.
    /// </summary>
    public void ValidateDiagram()
    {
        if (_logicDiagram is null)
            return;

        var tasks = AllComponents
            .Where(c => c.IsGameTask)
            .Select(c => (c.Id, c.Name));

        var dependencies = _logicDiagram.Connections
            .OfType<RadDiagramConnection>()
            .Where(cn => (cn.Source as IDiagramItem)?.Content is LogicComponentModel
                         && (cn.Target as IDiagramItem)?.Content is LogicComponentModel)
            .Select(cn => (
                SourceId: ((cn.Source as IDiagramItem).Content as LogicComponentModel).Id,
                TargetId: ((cn.Target as IDiagramItem).Content as LogicComponentModel).Id,
                Configuration: GetArrowConfiguration(cn)));

        string[] roomSkillLevels = (RoomDirector.RoomSettingsViewModel.SkillLevels ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        IReadOnlyList<LogicChainValidator.SkillLevelValidation> skillLevelValidation =
            LogicChainValidator.ValidateSkillLevels(tasks, dependencies, roomSkillLevels);

        HasValidationErrors = skillLevelValidation.Any(result => result.Errors.Count > 0);
        ValidationResult = LogicChainValidator.FormatSkillLevelValidation(
            skillLevelValidation, roomSkillLevels.Length > 0);
        // HasValidationErrors has a private setter that does not notify, so its change is raised
        // here after ValidationResult.
        NotifyPropertyChanged(nameof(HasValidationErrors));
    }

    /// <summary>
    /// Lists only arrows whose both ends are component shapes, and returns an empty array when no
    /// diagram is set.
    /// </summary>
    public IReadOnlyList<LogicFlowRelation> GetFlowLogicRelations()
    {
        if (_logicDiagram is null)
            return Array.Empty<LogicFlowRelation>();

        return _logicDiagram.Connections
            .OfType<RadDiagramConnection>()
            .Where(cn => (cn.Source as IDiagramItem)?.Content is LogicComponentModel
                         && (cn.Target as IDiagramItem)?.Content is LogicComponentModel)
            .Select(CreateFlowRelation)
            .ToArray();
    }

    /// <summary>
    /// Casts without checks, so callers must first filter to connections between component shapes.
    /// A null skill-level list becomes an empty array.
    /// </summary>
    private static LogicFlowRelation CreateFlowRelation(RadDiagramConnection connection)
    {
        var source = (LogicComponentModel)((IDiagramItem)connection.Source).Content;
        var target = (LogicComponentModel)((IDiagramItem)connection.Target).Content;
        CfgDependency configuration = GetArrowConfiguration(connection);
        return new LogicFlowRelation(
            source.Name,
            target.Name,
            source.Id,
            target.Id,
            configuration.LimitSkillLevels,
            configuration.SkillLevels?.ToArray() ?? Array.Empty<string>());
    }

    /// <summary>
    /// A display view of one arrow, carrying the names and ids of both ends and its skill-level
    /// restriction.
    /// </summary>
    public sealed record LogicFlowRelation(
        string SourceName,
        string TargetName,
        string SourceId,
        string TargetId,
        bool LimitSkillLevels,
        string[] SkillLevels);

    /// <summary>
    /// Computed from the diagram's current selection on every read. It is null when no connection
    /// is selected or when either end is not a component shape.
    /// </summary>
    public LogicFlowRelation SelectedArrowRelation
    {
        get
        {
            var connection = _logicDiagram?.SelectedItem as RadDiagramConnection;
            if (connection is null)
                return null;

            if ((connection.Source as IDiagramItem)?.Content is not LogicComponentModel
                || (connection.Target as IDiagramItem)?.Content is not LogicComponentModel)
                return null;

            return CreateFlowRelation(connection);
        }
    }

    /// <summary>
    /// Keeps ItemCollection equal to the components shown by diagram shapes; connections and shapes
    /// with other content are ignored.
    /// </summary>
    private void LogicDiagram_ItemsChanged(object sender, DiagramItemsChangedEventArgs e)
    {
        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Add:
                _itemCollection.AddRange(e.NewItems.OfType<IShape>().Select(sh => sh.Content).OfType<LogicComponentModel>());
                break;
            case NotifyCollectionChangedAction.Remove:
                {
                    foreach (LogicComponentModel component in e.OldItems.OfType<IShape>().Select(sh => sh.Content).OfType<LogicComponentModel>())
                    {
                        _itemCollection.Remove(component);
                    }
                    break;
                }
            case NotifyCollectionChangedAction.Reset:
                _itemCollection.Clear();
                break;
        }
    }

    /// <summary>
    /// After a load, selects the first diagram item if nothing is selected yet.
    /// </summary>
    private void LogicDiagram_Deserialized(object sender, Telerik.Windows.RadRoutedEventArgs e)
    {
        RadDiagram diagram = _logicDiagram;
        diagram.SelectedItem ??= _logicDiagram.Items.FirstOrDefault();
    }

    private void LogicDiagram_Serialized(object sender, Telerik.Windows.RadRoutedEventArgs e)
    {
    }

    /// <summary>
    /// The zoom is read only when a top-left entry exists, and it is parsed with the invariant
    /// culture.
    /// </summary>
    private void LogicDiagram_MetadataDeserialized(object sender, DiagramSerializationRoutedEventArgs e)
    {
        if (e.SerializationInfo["viewPortTopLeft"] is { } topLeft)
        {
            _savedDiagramPosition = Telerik.Windows.Diagrams.Core.Utils.ToPoint((string)topLeft).Value;
            if (e.SerializationInfo["Zoom"] is { } zoomFactor)
            {
                _savedZoomFactor = double.Parse((string)zoomFactor, CultureInfo.InvariantCulture);
            }
        }
    }

    private void LogicDiagram_MetadataSerialized(object sender, DiagramSerializationRoutedEventArgs e)
    {
        e.SerializationInfo["viewPortTopLeft"] = _logicDiagram.Viewport.TopLeft.ToInvariant();
    }

    /// <summary>
    /// During SetRoom, the shape gets the already built component with the stored id, or null if
    /// none matches. Otherwise, a shape with an id whose component exists gets a fresh component of
    /// the same type, named "New " plus the old name with a new id. A shape without an id but with
    /// a Tag naming a PresentationType gets a new component named from Content or the type.
    /// </summary>
    private void LogDiagram_ShapeDeserialized(object sender, ShapeSerializationRoutedEventArgs e)
    {
        if (e.SerializationInfo["LogicComponentId"] is not null)
        {
            var id = e.SerializationInfo["LogicComponentId"].ToString();

            if (_loadedComponents != null)
                ((IDiagramItem)e.Shape).Content = _loadedComponents?.FirstOrDefault(it => it.Id == id);
            else
            {
                LogicComponentModel component = ItemCollection.FirstOrDefault(it => it.Id == id);
                if (component is not null)
                    InitShape(e.Shape, component.PresentationType, component.Name);
            }
        }
        else
        {
            if (e.SerializationInfo["Tag"] is not null && Enum.TryParse(e.SerializationInfo["Tag"].ToString(), out PresentationType presentationType))
            {
                InitShape(e.Shape, presentationType, (e.SerializationInfo["Content"] ?? presentationType).ToString());
            }
        }
    }

    private void InitShape(IShape shape, PresentationType presentationType, string name)
    {
        LogicComponentModel component = CreateLogicComponent(presentationType, name);
        ((IDiagramItem)shape).Content = component;
    }

    /// <summary>
    /// Shapes store only their component's id, and a shape without a component stores null, which
    /// LogDiagram_ShapeDeserialized treats as having no id.
    /// </summary>
    private void LogicDiagram_ShapeSerialized(object sender, ShapeSerializationRoutedEventArgs e)
    {
        //To avoid serializing the complete logic component we only save the ID
        string id = (((e.Shape as RadDiagramShape)?.Content) as LogicComponentModel)?.Id;
        e.SerializationInfo["LogicComponentId"] = id;
    }

    /// <summary>
    /// Every component is asked, even after a match, so each one receives referenceInfoList.
    /// </summary>
    public bool ContainsObject(string objectId, List<string> referenceInfoList)
    {
        bool contains = false;
        foreach (LogicComponentModel item in AllComponents)
        {
            if (item.ContainsObject(objectId, referenceInfoList))
                contains = true;
        }

        return contains;
    }

    /// <summary>
    /// Passes the rename to every component in turn.
    /// </summary>
    public void RenameObject(string oldObjectId, string newObjectId)
    {
        foreach (LogicComponentModel item in AllComponents)
        {
            item.RenameObject(oldObjectId, newObjectId);
        }
    }

    /// <summary>
    /// Passes the deletion to every component in turn.
    /// </summary>
    public void DeleteObject(string objectId)
    {
        foreach (LogicComponentModel item in AllComponents)
        {
            item.DeleteObject(objectId);
        }
    }

    /// <summary>
    /// The id is "Lc" plus the lowest free positive number, so with Lc1, Lc2 and Lc4 taken the new
    /// id is Lc3. Locks, switches and operations get a name suggested by CreationNames and checked
    /// against existing names; other types get "New " plus name. Every new component starts at 60
    /// seconds estimated duration with its type's empty event slots.
    /// </summary>
    private LogicComponentModel CreateLogicComponent(PresentationType presentationType, string name)
    {
        string id;
        LogicComponentModel[] allComponents = AllComponents;
        for (int i = 1; ; i++)
        {
            id = $"Lc{i}";
            if (!allComponents.Any(x => x.Id == id))
                break;
        }

        List<EventModel> fullEventList = BuildFullEventList([], presentationType, id);
        LogicComponentModel logicComponent = new(id, presentationType, fullEventList.ToArray(), StartConditionType.DontCare)
        {
            Name = presentationType is PresentationType.Switch or PresentationType.Lock or PresentationType.Operation
                ? RoomDirector.Instance.CreationNames.Suggest(
                    $"Logic:{presentationType}",
                    "New " + name,
                    candidate => allComponents.Any(component => component.Name == candidate))
                : "New " + name,
            EstimatedDurationSeconds = 60
        };
        return logicComponent;
    }

    /// <summary>
    /// Checks the type, edit mode and a name that is unique ignoring case, then builds the
    /// component without adding it. The suggested name is overwritten with the exact requested one;
    /// AddApprovedAiComponent adds the component afterwards.
    /// </summary>
    internal LogicComponentModel CreateApprovedAiComponent(PresentationType type, string name)
    {
        if (type is not (PresentationType.Lock or PresentationType.Switch or PresentationType.Operation))
            throw new ArgumentException("Only Operation, Lock and Switch can be created by AI.", nameof(type));
        if (!RoomDirector.Instance.LogicEditEnabled)
            throw new InvalidOperationException("Unload logics before creating a Logic Component.");
        if (string.IsNullOrWhiteSpace(name)
                || AllComponents.Any(component => string.Equals(component.Name, name, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("The Logic Component name must be nonempty and unique.");

        LogicComponentModel component = CreateLogicComponent(type, name);
        component.Name = name;
        return component;
    }

    /// <summary>
    /// Routes the component to the collection for its type and throws for any other type.
    /// </summary>
    internal void AddApprovedAiComponent(LogicComponentModel component)
    {
        switch (component.PresentationType)
        {
            case PresentationType.Operation: _operationCollection.Add(component); break;
            case PresentationType.Lock: _lockCollection.Add(component); break;
            case PresentationType.Switch: _switchCollection.Add(component); break;
            default: throw new ArgumentException("Unsupported AI component type.");
        }
    }

    /// <summary>
    /// Removes the component from all three collections, since removing a missing item does
    /// nothing, and clears the selection if it pointed at this component.
    /// </summary>
    internal void RemoveApprovedAiComponent(LogicComponentModel component)
    {
        _operationCollection.Remove(component);
        _lockCollection.Remove(component);
        _switchCollection.Remove(component);
        if (ReferenceEquals(CurrentLogicComponent, component))
            CurrentLogicComponent = null;
    }

    /// <summary>
    /// Only the lock, switch and trigger views add a component, and other views do nothing. The
    /// name is remembered through a delegate that reads lc.Name when called, so a later rename is
    /// what gets reported.
    /// </summary>
    public void AddLogicComponent()
    {
        switch (CurrentView)
        {
            case LogicViewType.LockView:
                {
                    var lc = CreateLogicComponent(PresentationType.Lock, "Lock");
                    _lockCollection.Add(lc);
                    RoomDirector.Instance.CreationNames.Remember($"Logic:{lc.PresentationType}", () => lc.Name);
                    CurrentLogicComponent = lc;
                    break;
                }
            case LogicViewType.SwitchView:
                {
                    var lc = CreateLogicComponent(PresentationType.Switch, "Switch");
                    _switchCollection.Add(lc);
                    RoomDirector.Instance.CreationNames.Remember($"Logic:{lc.PresentationType}", () => lc.Name);
                    CurrentLogicComponent = lc;
                    break;
                }
            case LogicViewType.TriggerView:
                {
                    var lc = CreateLogicComponent(PresentationType.Operation, "Operation");
                    _operationCollection.Add(lc);
                    RoomDirector.Instance.CreationNames.Remember($"Logic:{lc.PresentationType}", () => lc.Name);
                    CurrentLogicComponent = lc;
                    break;
                }
        }
    }

    /// <summary>
    /// In the logic view, the selected shape, or else the selected connection, is removed through
    /// the diagram, and ItemCollection follows via LogicDiagram_ItemsChanged. In the list views,
    /// the current component is removed from its collection and deselected.
    /// </summary>
    internal void DeleteCurrentLogicComponent()
    {
        switch (CurrentView)
        {
            case LogicViewType.LogicView:
                {
                    IShape shape = _logicDiagram.SelectedItem as IShape;
                    if (shape != null)
                        _logicDiagram.RemoveShape(shape, true);
                    else if (_logicDiagram.SelectedItem is IConnection connection)
                    {
                        _logicDiagram.RemoveConnection(connection, true);
                    }
                    break;
                }
            case LogicViewType.LockView:
                {
                    LockCollection.Remove(CurrentLogicComponent);
                    CurrentLogicComponent = null;
                    break;
                }
            case LogicViewType.SwitchView:
                {
                    SwitchCollection.Remove(CurrentLogicComponent);
                    CurrentLogicComponent = null;
                    break;
                }
            case LogicViewType.TriggerView:
                {
                    LogicComponentModel removedComponent = CurrentLogicComponent;
                    OperationCollection.Remove(removedComponent);
                    // The reference check leaves the selection alone if collection change handlers
                    // already moved it during Remove.
                    if (ReferenceEquals(CurrentLogicComponent, removedComponent))
                        CurrentLogicComponent = null;
                    break;
                }
        }
    }

    /// <summary>
    /// Reacts to GameState and TestMode changes. In operational test mode, every component's task
    /// model is set up and the hub is asked for task status and game info; any other mode clears
    /// the task models.
    /// </summary>
    private void ConnectionModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ConnectionModel.GameState))
        {
            HandleGameStateUpdated();
        }

        if (e.PropertyName == nameof(ConnectionService.ConnectionModel.TestMode))
        {
            if (ConnectionService.Instance.ConnectionModel.TestMode == TestMode.TestOperational)
            {
                foreach (LogicComponentModel component in AllComponents)
                    component.TaskModel.Setup(component);
                ConnectionService.Instance.HubConnector?.RequestTaskStatus();
                ConnectionService.Instance.HubConnector?.RequestGameInfo();
            }
            else
            {
                foreach (LogicComponentModel item in AllComponents)
                    item.TaskModel.Clear();
            }
        }
    }

    /// <summary>
    /// An unknown id is ignored, and isLocked is stored as the task model's IsOn.
    /// </summary>
    internal void UpdateTaskState(string id, TaskState taskState, bool isLocked, TimeSpan experienceTime)
    {
        var item = AllComponents.FirstOrDefault(lc => lc.Id == id);
        TaskModel taskModel = item?.TaskModel;
        if (taskModel != null)
        {
            taskModel.TaskState = taskState;
            taskModel.IsOn = isLocked;
        }
    }

    /// <summary>
    /// Forwards the game state update to every component.
    /// </summary>
    internal void HandleGameStateUpdated()
    {
        foreach (LogicComponentModel item in AllComponents)
        {
            item.HandleGameStateUpdated();
        }
    }
}
