/*
 * Walks the object graph reachable from the roots and subscribes to change notifications on
 * collections and on data model and view model objects, calling the edit callback for changes that
 * count as content edits. New values in changed collections or graph properties are observed at
 * once. Removals and replacements queue a deferred Reconcile, which re-walks from the roots and
 * detaches everything no longer reachable. Dispose detaches all handlers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.ViewModels;

namespace Calvavio.ErcDesigner.Services;

/// <summary>Observes the mutable graph reachable from roots and raises an edit callback for model changes.</summary>
internal sealed class ProjectEditObserver : IDisposable
{
    private readonly Action _edited;
    private readonly object[] _roots;
    /// <summary>Values that are currently observed.</summary>
    private readonly HashSet<object> _seen = new(ReferenceEqualityComparer.Instance);
    private DispatcherOperation _reconcileOperation;
    /// <summary>
    /// Holds, for each observed object, the actions that detach its handlers; it has an entry
    /// exactly for each object in _seen.
    /// </summary>
    private readonly Dictionary<object, List<Action>> _unsubscribe = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Non-null only while Reconcile walks; records objects visited in that pass so shared or
    /// cyclic references are walked once.
    /// </summary>
    private HashSet<object> _walking;
    private bool _disposed;

    public ProjectEditObserver(Action edited, params object[] roots)
    {
        _edited = edited;
        _roots = roots.ToArray();
        foreach (var root in roots) Observe(root);
    }

    private void Observe(object value)
    {
        // Picker and time bar state, nulls, strings and value types are never walked or
        // subscribed.
        if (value is ObjectPickerViewModel or ObjectPickerState or ObjectTimeBarModel || value == null || value is string || value.GetType().IsValueType) return;
        // Outside Reconcile an observed object is skipped; during Reconcile each object is visited
        // once per pass even if already observed, so its reachability is recorded.
        if (_walking != null ? !_walking.Add(value) : _seen.Contains(value)) return;
        // True only on the first observation, so handlers are attached once per object.
        var reused = _seen.Add(value);
        if (reused) _unsubscribe[value] = new();
        if (reused && value is INotifyCollectionChanged collection)
        {
            NotifyCollectionChangedEventHandler changed = (_, e) =>
            {
                if (_reconcileOperation != null && e.Action == NotifyCollectionChangedAction.Add) Reconcile();
                // If the Reconcile just run found this collection unreachable, the change is
                // ignored.
                if (!_seen.Contains(value)) return;
                _edited();
                if (e.NewItems != null) foreach (var item in e.NewItems) Observe(item);
                // Removals, replacements and resets can leave objects unreachable, so a deferred
                // Reconcile prunes them; adds and moves cannot.
                if (e.Action != NotifyCollectionChangedAction.Add && e.Action != NotifyCollectionChangedAction.Move) ScheduleReconcile();
            };
            collection.CollectionChanged += changed;
            _unsubscribe[value].Add(() => collection.CollectionChanged -= changed);
        }
        // Collections are walked through their items only; their own properties are not inspected.
        if (value is IEnumerable enumerable) { foreach (var item in enumerable) Observe(item); return; }
        var namespaceName = value.GetType().Namespace ?? "";
        if (!namespaceName.StartsWith("Calvavio.ErcDesigner.DataModels") && !namespaceName.StartsWith("Calvavio.ErcDesigner.ViewModels")) return;
        // Runtime/editor notifications may repeat without changing an edited collection.
        if (reused && value is INotifyPropertyChanged notify)
        {
            PropertyChangedEventHandler changed = (_, e) =>
            {
                var propertyName = e.PropertyName ?? "";
                if (value is ObjectModel && propertyName is "Value" or "ColorValue") return;
                if (value is ScriptModel && propertyName == nameof(ScriptModel.EditScript)) return;
                if (value is CommandModel && propertyName == nameof(CommandModel.IsSelected)) return;
                if (value is CommandSequenceModel && propertyName is "SelectedItem" or "SelectedTimeBar" or "IsDragging" or "HasMissingTargets" or "MissingTargetsMessage") return;
                // Switching the graph pages restores each page's last selection and playback state,
                // while actual content edits still mark the project dirty via the collection and instruction notifications.
                if (value is LogicComponentViewModel && propertyName is nameof(LogicComponentViewModel.CurrentView)
                    or nameof(LogicComponentViewModel.CurrentArrow) or nameof(LogicComponentViewModel.HasCurrentArrow)
                    or nameof(LogicComponentViewModel.EffectSequenceEditorTarget) or nameof(LogicComponentViewModel.IsReadyConditionApplicable)
                    or nameof(LogicComponentViewModel.ScriptEditorTarget) or nameof(LogicComponentViewModel.SelectedDockingTab)
                    or nameof(LogicComponentViewModel.IsMonitoringApplicable) or nameof(LogicComponentViewModel.IsDefaultsApplicable)
                    or nameof(LogicComponentViewModel.PrimaryPropertiesTab) or nameof(LogicComponentViewModel.AvailablePropertiesTabs)
                    or nameof(LogicComponentViewModel.SelectedPropertiesTab) or nameof(LogicComponentViewModel.SelectedPropertiesFocusTarget)) return;
                var property = value.GetType().GetProperty(propertyName);
                // For writable, non-selection properties a pending Reconcile runs now; if it finds
                // this object unreachable, the change is ignored.
                if (_reconcileOperation != null && property?.CanWrite == true && propertyName is not ("SelectedItem" or "CurrentItem" or "CurrentEvent" or "CurrentLogicComponent"))
                {
                    Reconcile();
                    if (!_seen.Contains(value)) return;
                }
                // Only user-visible properties mark the project dirty, not ones that persistently track
                // a rename (the description shown in the organization row highlight, the error message,
                // or the computed validation result), so they do not themselves trigger a room rebuild.
                if ((value is not (ObjectModel or RoomHierarchyRow) || propertyName is not ("GroupName" or "SubgroupName"))
                    && propertyName is not ("SelectedItem" or "CurrentEvent" or "CurrentItem" or "CurrentLogicComponent" or "ValidationResult" or "HasValidationErrors"
                    or "Error" or "GridProperties" or "OrganizationOwnerDescription" or "IsOrganizationInherited"))
                    _edited();
                // A null or empty name means any property may have changed, so the graph is
                // re-walked later.
                if (string.IsNullOrEmpty(propertyName)) { ScheduleReconcile(); return; }
                property = value.GetType().GetProperty(propertyName);
                // The new value is observed at once, and the deferred Reconcile detaches the old
                // value if nothing else reaches it.
                if (IsGraphProperty(value, property)) { ObserveProperty(value, property); ScheduleReconcile(); }
            };
            notify.PropertyChanged += changed;
            _unsubscribe[value].Add(() => notify.PropertyChanged -= changed);
        }
        // Each public instance property that passes IsGraphProperty is walked, so nested models
        // are observed recursively.
        foreach (var property in value.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)) ObserveProperty(value, property);
    }
    private static bool IsGraphProperty(object value, PropertyInfo property)
    {
        // Only readable, non-indexed reference-typed properties are followed; strings, pickers and
        // WPF dependency objects are excluded.
        if (property?.CanRead != true || property.GetIndexParameters().Length != 0 || property.PropertyType.IsValueType
            || property.PropertyType == typeof(string) || property.PropertyType == typeof(ObjectPickerViewModel)
            || typeof(DependencyObject).IsAssignableFrom(property.PropertyType)) return false;
        if (value is ObjectModel && property.Name is "Value" or "ColorValue") return false;
        // Selection, current-item, editor target and validation properties are never followed, so
        // objects reachable only through them stay unobserved.
        if (property.Name is "SelectedItem" or "CurrentEvent" or "CurrentArrow" or "CurrentItem" or "CurrentLogicComponent" or "EffectSequenceEditorTarget" or "ScriptEditorTarget"
            or "SelectedTimeBar" or "AvailablePropertiesTabs" or "ValidationResult") return false;
        if (value is CommandSequenceModel && property.Name == nameof(CommandSequenceModel.TimeBars)) return false;
        return true;
    }
    private void ObserveProperty(object value, PropertyInfo property)
    {
        if (!IsGraphProperty(value, property)) return;
        // A getter that throws is treated as having nothing to observe.
        try { Observe(property.GetValue(value)); } catch (TargetInvocationException) { }
    }
    private void ScheduleReconcile()
    {
        if (_disposed || _reconcileOperation != null) return;
        // Only one deferred pass is queued at a time; ContextIdle runs it after higher-priority
        // dispatcher work.
        _reconcileOperation = Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.ContextIdle, (Action)Reconcile);
    }
    private void Reconcile()
    {
        // Returns when called during a walk, so only one pass uses _walking at a time.
        if (_disposed || _walking != null) return;
        // Replacements validate before assigning; an earlier immediate observation may already have produced
        // this final graph, making an indirectly scheduled delayed pass redundant.
        _reconcileOperation?.Abort();
        _reconcileOperation = null;
        HashSet<object> reachable = new(ReferenceEqualityComparer.Instance);
        _walking = reachable;
        try { foreach (var root in _roots) Observe(root); }
        finally { _walking = null; }
        // Objects observed earlier but not reached in this pass are detached and forgotten;
        // ToArray avoids changing _seen while enumerating it.
        foreach (var item in _seen.Where(item => !reachable.Contains(item)).ToArray())
        {
            foreach (var unsubscribe in _unsubscribe[item]) unsubscribe();
            _unsubscribe.Remove(item); _seen.Remove(item);
        }
    }
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _reconcileOperation?.Abort();
        _reconcileOperation = null;
        foreach (var unsubscribe in _unsubscribe.Values.SelectMany(actions => actions)) unsubscribe();
        // Clearing the roots drops the observer's references to them; a second Dispose returns
        // early.
        _unsubscribe.Clear(); _seen.Clear(); Array.Clear(_roots);
    }
}
