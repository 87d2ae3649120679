/*
 * Maintains the set of object models gathered from the director's item collections and the room
 * overview nodes, and after each change recomputes each model's group, subgroup and lock-following
 * text through RoomPlacementResolver. Collection events, node property events and selected model
 * property events all funnel into Refresh, which re-syncs its subscriptions and then pushes
 * display strings with SetOrganizationPresentation. Refresh can be held back by nested
 * DeferRefresh scopes, and calls that arrive meanwhile collapse into one pass when the outermost
 * scope ends. Changed fires after each completed pass.
 */
using System.Linq;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.ViewModels;

namespace Calvavio.ErcDesigner.Services;

/// <summary>
/// Keeps room organization facts refreshed on item models without infecting entity models with UI state.
/// </summary>
public sealed class RoomOrganizationTracker
{
    private readonly HashSet<ObjectModel> _models = [];
    private readonly HashSet<RoomOrganizationNodeModel> _nodes = [];
    private readonly RoomDirector _director;
    private readonly IEnumerable<ObjectModel>[] _sources;
    /// <summary>
    /// Set only while a pass runs, so a Refresh triggered from inside that pass returns at once
    /// instead of recursing.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// Depth of open RefreshScope instances; any value above zero defers refreshing.
    /// </summary>
    private int _deferCount;
    private bool _refreshPending;

    internal bool IsRefreshDeferred => _deferCount > 0;

    internal ObjectModel? AssignmentBeingEdited { get; private set; }

    public event EventHandler? Changed;

    public IReadOnlyCollection<ObjectModel> Items => _models;

    internal RoomOrganizationTracker(RoomDirector director)
    {
        _director = director;
        _sources =
        [
            director.InputViewModel.ItemCollection,
            director.OutputViewModel.ItemCollection,
            director.LightViewModel.ItemCollection,
            director.ControlObjectViewModel.ItemCollection,
            director.TextInputViewModel.ItemCollection,
            director.RfidViewModel.ItemCollection,
            director.SensorViewModel.ItemCollection,
            director.ExternalObjectViewModel.ItemCollection,
            director.InternalObjectViewModel.ItemCollection,
            director.LogicComponentViewModel.ItemCollection,
            director.LogicComponentViewModel.LockCollection,
            director.LogicComponentViewModel.SwitchCollection,
            director.LogicComponentViewModel.OperationCollection
        ];

        // Each source must implement INotifyCollectionChanged, or this cast throws during
        // construction.
        foreach (var source in _sources)
        {
            ((System.Collections.Specialized.INotifyCollectionChanged)source).CollectionChanged += CollectionChanged;
        }

        // The first pass fills _models and _nodes and attaches their handlers.
        Refresh();
    }

    private void CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => Refresh();

    private void NodeChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => Refresh();

    private void ModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these property names affect placement or display names; any other name, including
        // null, is ignored.
        if (e.PropertyName is nameof(ObjectModel.Group) or nameof(ObjectModel.Subgroup)
            or nameof(LogicComponentModel.OutputId) or nameof(LogicComponentModel.LockType)
            or nameof(ObjectModel.Id) or nameof(ObjectModel.Name) or nameof(LogicComponentModel.InputId))
        {
            Refresh();
        }
    }

    /// <summary>Coalesces multi-step changes (rename cascades, XML imports) into one recalculation.</summary>
    internal IDisposable DeferRefresh()
    {
        _deferCount++;
        return new RefreshScope(this);
    }

    /// <summary>Edits an assignment for the given subject while deferring recalculation until the edit is done.</summary>
    internal void EditAssignment(ObjectModel subject, Action edit)
    {
        // The previous subject is saved so that nested edits restore the outer subject when they
        // finish.
        var previous = AssignmentBeingEdited;
        AssignmentBeingEdited = subject;
        try
        {
            // The scope is disposed before the finally block, so the coalesced Refresh still sees
            // AssignmentBeingEdited set to this subject.
            using (DeferRefresh())
            {
                edit();
            }
        }
        finally
        {
            AssignmentBeingEdited = previous;
        }
    }

    private sealed class RefreshScope(RoomOrganizationTracker? owner) : IDisposable
    {
        private RoomOrganizationTracker? _owner = owner;

        public void Dispose()
        {
            var owner = _owner;
            if (owner is null)
            {
                return;
            }
            // Clearing the owner makes a second Dispose a no-op, so the depth counter is
            // decremented exactly once per scope.
            _owner = null;

            // Only the outermost scope refreshes, and only if a Refresh was requested while the
            // scope was open.
            if (--owner._deferCount == 0 && owner._refreshPending)
            {
                owner._refreshPending = false;
                owner.Refresh();
            }
        }
    }

    public void Refresh()
    {
        if (IsRefreshDeferred)
        {
            // Coalesce: the scope disposal performs the one recalculation for the whole batch.
            _refreshPending = true;
            return;
        }
        if (_refreshing)
        {
            return;
        }

        _refreshing = true;
        try
        {
            // The hash set merges the sources, so an object that appears in several collections is
            // tracked and subscribed once.
            var objects = _sources.SelectMany(source => source).ToHashSet();
            // ToArray materializes the difference before _models is modified, because Except
            // enumerates _models lazily.
            foreach (var removed in _models.Except(objects).ToArray())
            {
                removed.PropertyChanged -= ModelChanged;
                _models.Remove(removed);
            }
            foreach (var added in objects.Except(_models).ToArray())
            {
                added.PropertyChanged += ModelChanged;
                _models.Add(added);
            }

            var root = _director.RoomOverviewViewModel.Root;
            // Collects the root, each area under it followed by that area's children, and the
            // root's subgroups; deeper levels are not walked.
            var nodes = root.Children
                .SelectMany(area => area.Children.Prepend(area))
                .Concat(root.Subgroups)
                .Prepend(root)
                .ToHashSet();

            foreach (var removed in _nodes.Except(nodes).ToArray())
            {
                removed.PropertyChanged -= NodeChanged;
                removed.Children.CollectionChanged -= CollectionChanged;
                removed.Subgroups.CollectionChanged -= CollectionChanged;
                _nodes.Remove(removed);
            }
            foreach (var added in nodes.Except(_nodes).ToArray())
            {
                added.PropertyChanged += NodeChanged;
                added.Children.CollectionChanged += CollectionChanged;
                added.Subgroups.CollectionChanged += CollectionChanged;
                _nodes.Add(added);
            }

            var configuration = _director.RoomOverviewViewModel.ToConfiguration();
            var locks = _director.LogicComponentViewModel.LockCollection;
            foreach (var model in _models)
            {
                IReadOnlyList<RoomPlacement> placements;
                try
                {
                    placements = RoomPlacementResolver.Resolve(configuration, model, locks);
                }
                catch (InvalidDataException)
                {
                    // If resolution throws InvalidDataException, the model's raw Group and
                    // Subgroup ids become its single placement.
                    placements = [new(model.Group, model.Subgroup, null)];
                }
                // Placement ids become node names, for example group id g1 maps to the Group node
                // with Id g1 and yields its Name; no match yields an empty string.
                var groups = placements.Select(p => nodes.FirstOrDefault(n => n.Id == p.Group && n.Kind == RoomOrganizationNodeKind.Group)?.Name ?? "");
                var subgroups = placements.Select(p => nodes.FirstOrDefault(n => n.Id == p.Subgroup && n.Kind == RoomOrganizationNodeKind.Subgroup)?.Name ?? "");
                var follows = placements.Where(p => p.OwnerLockId is not null).Select(p => locks.First(l => l.Id == p.OwnerLockId).Name).ToArray();
                model.SetOrganizationPresentation(
                    string.Join("; ", groups.Distinct()),
                    string.Join("; ", subgroups.Distinct()),
                    follows.Length == 0 ? "" : "Follows " + (follows.Length == 1 ? "lock " : "locks ") + string.Join(", ", follows),
                    follows.Length != 0);
            }
        }
        finally
        {
            _refreshing = false;
        }

        // Reached only after a full pass; deferred or re-entrant calls return earlier, and an
        // exception skips the event.
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
