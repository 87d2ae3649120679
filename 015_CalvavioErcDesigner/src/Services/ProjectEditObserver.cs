/*
 * Walks the object graph from the given roots, subscribes to collection and property change events
 * on every reachable object, and calls the edited callback for changes that count as document
 * edits. Enumerables are walked item by item. Objects in the DataModels and ViewModels namespaces
 * are also walked through the public properties that IsGraphProperty accepts. Changes that may
 * detach objects queue a Reconcile at background priority on the current thread's dispatcher.
 * Reconcile walks again from the roots and removes handlers from objects that are no longer
 * reachable. _seen and _unsubscribe are keyed by reference identity and always change together,
 * and Dispose removes every handler.
 */
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Threading;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.ViewModels;

namespace Calvavio.ErcDesigner.Services;

internal sealed class ProjectEditObserver : IDisposable
{
    private readonly Action _edited;
    /// <summary>
    /// A copy of the roots argument, which Reconcile walks again each time.
    /// </summary>
    private readonly object[] _roots;
    /// <summary>
    /// Non-null only while Reconcile walks the graph. It then holds every object reached in that
    /// walk and switches Observe into reachability-marking mode.
    /// </summary>
    private HashSet<object>? _walking;
    private readonly HashSet<object> _seen = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Every key in _seen has a list here, possibly empty, of actions that detach its handlers.
    /// </summary>
    private readonly Dictionary<object, List<Action>> _unsubscribe = new(ReferenceEqualityComparer.Instance);
    private bool _disposed;
    /// <summary>
    /// A non-null value means a reconcile is already queued, so further schedule requests add
    /// nothing.
    /// </summary>
    private DispatcherOperation? _reconcileOperation;

    private void ScheduleReconcile()
    {
        if (_disposed || _reconcileOperation is not null) return;
        _reconcileOperation = Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, Reconcile);
    }

    public ProjectEditObserver(Action edited, params object?[] roots)
    {
        _edited = edited;
        _roots = [.. roots];
        foreach (var root in roots) Observe(root);
    }

    private void Observe(object? value)
    {
        // These types are never subscribed to or walked into, so nothing below them is tracked.
        if (value is ObjectPickerViewModel or ObjectPickerState or ObjectTimeBarModel) return;
        if (value is null || value is string || value.GetType().IsValueType) return;
        // Outside a reconcile, an object that has already been seen ends the recursion. During a
        // reconcile, recursion ends only at objects already reached in that walk, so known objects
        // are walked again to mark them reachable.
        if (_walking is null ? _seen.Contains(value) : !_walking.Add(value)) return;
        // Handlers are attached only the first time an object is seen, so walking it again during
        // a reconcile never subscribes twice.
        var first = _seen.Add(value);
        if (first) _unsubscribe[value] = [];
        if (first && value is INotifyCollectionChanged collection)
        {
            NotifyCollectionChangedEventHandler changed = (_, e) =>
            {
                // Runs a pending reconcile synchronously before handling an Add, so subscriptions
                // match the current graph before the new items are walked.
                if (_reconcileOperation is not null && e.Action == NotifyCollectionChangedAction.Add) Reconcile();
                // The reconcile above may have dropped this collection as unreachable. Its event
                // is then ignored.
                if (!_seen.Contains(value)) return;
                _edited();
                if (e.NewItems is not null) foreach (var item in e.NewItems) Observe(item);
                // Remove, Replace and Reset can detach objects, so a reconcile is queued. Add and
                // Move cannot orphan anything.
                if (e.Action != NotifyCollectionChangedAction.Add && e.Action != NotifyCollectionChangedAction.Move)
                {
                    ScheduleReconcile();
                }
            };
            collection.CollectionChanged += changed;
            _unsubscribe[value].Add(() => collection.CollectionChanged -= changed);
        }
        // Enumerables are treated only as containers. Their own properties and property-change
        // events are never observed.
        if (value is IEnumerable enumerable) { foreach (var item in enumerable) Observe(item); return; }
        var ns = value.GetType().Namespace ?? "";
        // Types outside the two namespaces, including nested ones, get no property handler and are
        // not walked further.
        if (!ns.StartsWith("Calvavio.ErcDesigner.DataModels") && !ns.StartsWith("Calvavio.ErcDesigner.ViewModels"))
        {
            return;
        }
        if (first && value is INotifyPropertyChanged notify)
        {
            PropertyChangedEventHandler changed = (_, e) =>
            {
                var propertyName = e.PropertyName ?? "";
                // Microphone hardware and routing lists are excluded from dirty tracking and graph reconciliation.
                if (value is MicrophoneViewModel && propertyName is "Inputs" or "OutputChannels" or "Groups" or "DuckingChoices" or "AudioInputHasNoChannel") return;
                // Microphone destinations expose graph links, but their resolved names are
                // derivative notifications that must not dirty or reconcile an unchanged device.
                if (value is MicrophoneViewModel.Destination && propertyName is "GroupName" or "AudioPlayerChannelName") return;
                // ObjectModel.Value and ColorValue are two projections of one event-handler value: one edit is one edit.
                if (value is ObjectModel && propertyName is "Value" or "ColorValue") return;
                // DMX fixture preview and editor state is not a document edit.
                if (value is DmxSceneLightModel && propertyName is
                    "Fixture" or "DeviceId" or "IsAvailable" or "EditPattern" or "Light" or "SupportsWhite" or
                    "SupportsStaticColor" or "StaticModeText" or "StatusSwatch" or "StatusText" or
                    "DraftPatternFile" or "DraftPatternLoop" or "DraftPatternSpeedFactor") return;
                // Scene-light status text and swatch are presentation only.
                if (value is LightModel && propertyName is "StatusText" or "StatusSwatch") return;
                // The script text badge is not itself a document edit.
                if (value is ScriptModel && propertyName is "EditScript") return;
                // Selection is transient UI state.
                if (value is CommandModel && propertyName is "IsSelected")
                {
                    return;
                }
                // Command selection, drag feedback and the missing-target advisory are presentation state.
                if (value is CommandSequenceModel && propertyName is "SelectedItem" or "SelectedTimeBar" or "IsDragging" or "HasMissingTargets" or "MissingTargetsMessage")
                {
                    return;
                }
                // Tab choices and view state are workspace presentation.
                if (value is LogicComponentViewModel && propertyName is "CurrentView" or "CurrentArrow" or "HasCurrentArrow" or "EffectSequenceEditorTarget" or "IsReadyConditionApplicable" or "ScriptEditorTarget" or "SelectedDockingTab" or "IsMonitoringApplicable" or "IsDefaultsApplicable" or "PrimaryPropertiesTab" or "AvailablePropertiesTabs" or "SelectedPropertiesTab" or "SelectedPropertiesFocusTarget") return;
                var property = value.GetType().GetProperty(propertyName);
                // Runs a pending reconcile first for writable properties other than the selection
                // and current-item pointers. If this object turned out to be unreachable, its
                // notification is dropped.
                if (_reconcileOperation is not null && property?.CanWrite == true && propertyName is not ("SelectedItem" or "CurrentItem" or "CurrentEvent" or "CurrentLogicComponent"))
                {
                    Reconcile();
                    if (!_seen.Contains(value)) return;
                }
                // Group and subgroup renames on these two types do not call _edited, but they
                // still reach the graph handling below.
                var isOrganizationName = value is ObjectModel or RoomHierarchyRow && propertyName is "GroupName" or "SubgroupName";
                if (!isOrganizationName && propertyName is not
                    ("SelectedItem" or "CurrentEvent" or "CurrentItem" or "CurrentLogicComponent" or
                        "ValidationResult" or "HasValidationErrors" or "Error" or "GridProperties" or
                        "OrganizationOwnerDescription" or "IsOrganizationInherited"))
                {
                    _edited();
                }
                if (string.IsNullOrEmpty(propertyName)) { ScheduleReconcile(); return; }
                // The new value of a replaced graph property is walked now to attach handlers. The
                // queued reconcile then drops the old value if nothing else reaches it.
                if (property is not null && IsGraphProperty(value, property)) { ObserveProperty(value, property); ScheduleReconcile(); }
            };
            notify.PropertyChanged += changed;
            _unsubscribe[value].Add(() => notify.PropertyChanged -= changed);
        }
        foreach (var property in value.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            ObserveProperty(value, property);
        }
    }

    /// <summary>
    /// Accepts only readable, non-indexed, reference-typed properties other than string, picker or
    /// WPF DependencyObject types, minus the exclusion lists below. A property declared as object
    /// that holds a value type passes here but is dropped by Observe.
    /// </summary>
    private static bool IsGraphProperty(object value, PropertyInfo? property)
    {
        // Microphone hardware and routing lists are not document components.
        if (value is MicrophoneViewModel && property?.Name is "Inputs" or "OutputChannels" or "Groups" or "DuckingChoices") return false;
        if (property?.CanRead != true || property.GetIndexParameters().Length != 0 || property.PropertyType.IsValueType || property.PropertyType == typeof(string)) return false;
        if (property.PropertyType == typeof(ObjectPickerViewModel)) return false;
        if (typeof(System.Windows.DependencyObject).IsAssignableFrom(property.PropertyType)) return false;
        // ObjectModel.Value is the compile/simulation projection of ColorValue, not an independent document component.
        if (value is ObjectModel && property.Name is "Value" or "ColorValue") return false;
        if (value is DmxSceneLightModel && property.Name == "Light") return false;
        // An object reachable only through one of these pointer properties is unsubscribed at the
        // next reconcile.
        if (property.Name is "SelectedItem" or "CurrentEvent" or "CurrentArrow" or "CurrentItem" or "CurrentLogicComponent" or "EffectSequenceEditorTarget" or "ScriptEditorTarget" or "SelectedTimeBar" or "AvailablePropertiesTabs" or "ValidationResult") return false;
        if (value is CommandSequenceModel && property.Name == "TimeBars") return false;
        return true;
    }

    private void ObserveProperty(object value, PropertyInfo property)
    {
        if (!IsGraphProperty(value, property)) return;
        // A throwing getter is reported wrapped in TargetInvocationException and is swallowed
        // here, so that branch is simply left unobserved. Other exceptions propagate.
        try { Observe(property.GetValue(value)); }
        catch (TargetInvocationException){}
    }

    private void Reconcile()
    {
        // Ignores calls made while a walk is already running, for example from a handler raised by
        // a getter during that walk.
        if (_disposed || _walking is not null) return;
        _reconcileOperation?.Abort();
        _reconcileOperation = null;
        var reachable = new HashSet<object>(ReferenceEqualityComparer.Instance);
        _walking = reachable;
        // The finally block resets _walking even if a getter throws, so Observe returns to normal
        // mode.
        try { foreach (var root in _roots) Observe(root); }
        finally { _walking = null; }
        // Takes a snapshot with ToArray because _seen is modified in the loop. For example, an
        // item removed from its only containing collection is not reached, so its handlers are
        // detached and it leaves both maps.
        foreach (var stale in _seen.Where(item => !reachable.Contains(item)).ToArray())
        {
            foreach (var unsubscribe in _unsubscribe[stale]) unsubscribe();
            _unsubscribe.Remove(stale);
            _seen.Remove(stale);
        }
    }

    public void Dispose()
    {
        // Makes repeated Dispose calls do nothing.
        if (_disposed) return;
        _disposed = true;
        _reconcileOperation?.Abort();
        _reconcileOperation = null;
        foreach (var unsubscribe in _unsubscribe.Values.SelectMany(actions => actions)) unsubscribe();
        _unsubscribe.Clear();
        _seen.Clear();
        // Clears the roots array so the observer holds no references to the graph after disposal.
        Array.Clear(_roots);
    }
}
