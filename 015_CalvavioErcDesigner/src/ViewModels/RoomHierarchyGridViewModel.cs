/*
 * Turns the room organization tracker's items into grid rows, either as one flat, searchable list
 * or as the rows of a single selected group split into subgroup sections. Refresh is the central
 * path: it syncs the group list, resolves each visible item's placements into cached rows keyed by
 * item and owner lock id, drops rows that are no longer placed, sorts the rest, and diffs them
 * into the bound collections. Tracker changes, overview selection changes and director property
 * changes arrive through weak handlers and lead back to Refresh or to property notifications. The
 * _refreshing and _selectingGroup flags keep the view model from reacting to its own writes to the
 * overview selection. While presentation is inactive, refreshes are only marked dirty and run when
 * it is activated again.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Services;

namespace Calvavio.ErcDesigner.ViewModels;

public sealed class RoomHierarchyGridViewModel : INotifyPropertyChanged, IDisposable
{
    private RoomOverviewViewModel Hierarchy => _director.RoomOverviewViewModel;
    private readonly RoomDirector _director;
    /// <summary>
    /// Holds one row per item and owner lock id, so an item placed under several locks gets several
    /// rows; rows are reused across refreshes, so bindings and selection keep the same instances.
    /// </summary>
    private readonly Dictionary<(ObjectModel, string), RoomHierarchyRow> _cache = [];
    /// <summary>
    /// Maps each node to its section; the selected group maps to a general section whose Node is
    /// null. Entries are kept across group switches and dropped only when their node leaves the
    /// hierarchy.
    /// </summary>
    private readonly Dictionary<RoomOrganizationNodeModel, RoomSubgroup> _groups = [];
    private bool _refreshing;
    private bool _selectingGroup;
    /// <summary>
    /// The group whose content GroupedRows currently shows; when it differs from SelectedGroup,
    /// Refresh replaces GroupedRows wholesale instead of diffing it.
    /// </summary>
    private RoomOrganizationNodeModel? _presentedGroup;
    private bool _presentationActive = true;
    /// <summary>
    /// Set whenever a refresh or row change is skipped because presentation was inactive.
    /// </summary>
    private bool _presentationDirty;
    /// <summary>
    /// Pending coalesced FlatRows refresh queued by FlatRowChanged; aborted whenever a full Refresh
    /// or deactivation makes it redundant.
    /// </summary>
    private DispatcherOperation? _rowRefresh;
    /// <summary>
    /// Deactivating aborts any queued flat-row refresh. Reactivating runs a skipped Refresh only if
    /// something was marked dirty, then in grouped view re-derives the section from the overview
    /// selection: a Subgroup node picks its own section, and any other node picks the general
    /// section. The field is assigned directly, so the setter does not write back to the overview
    /// or clear the row selection.
    /// </summary>
    internal void SetPresentationActive(bool active)
    {
        _presentationActive = active;
        if (!active)
        {
            _rowRefresh?.Abort();
            _rowRefresh = null;
            return;
        }

        if (_presentationDirty)
        {
            Refresh();
            if (!IsFlatView)
            {
                var node = Hierarchy.SelectedItem;
                _selectedSubgroup = Subgroups.FirstOrDefault(group => node.Kind == RoomOrganizationNodeKind.Subgroup ? group.Node == node : group.Node is null);
                Notify(nameof(SelectedGroup));
                Notify(nameof(SelectedSubgroup));
                Notify(nameof(CanDeleteSubgroup));
            }
        }
    }
    internal bool IsRefreshing => _refreshing;

    public ObservableCollection<RoomOrganizationNodeModel> Groups { get; } = [];
    public ObservableCollection<RoomSubgroup> Subgroups { get; } = [];
    /// <summary>
    /// Holds plain rows of the selected group that have no subgroup, followed by RoomSubgroup
    /// sections, which is why its element type is object.
    /// </summary>
    public ObservableCollection<object> GroupedRows { get; } = new GroupedRowCollection();
    public ObservableCollection<RoomHierarchyRow> Rows { get; } = [];
    /// <summary>
    /// True when at least one plain row without a subgroup is shown in grouped view.
    /// </summary>
    public bool HasUngroupedObjects => GroupedRows.OfType<RoomHierarchyRow>().Any();
    public bool IsFlatView { get; }
    /// <summary>
    /// Assigned only in flat view and null otherwise, hence the null-conditional refresh calls.
    /// </summary>
    public ICollectionView FlatRows { get; }
    private string _searchText = "";
    private string[] _searchTerms = [];
    /// <summary>
    /// A null value is stored as an empty string. The text is split on spaces with empty entries
    /// removed, so "  door  red " yields the terms "door" and "red".
    /// </summary>
    public string SearchText
    {
        get => _searchText;
        set
        {
            if (_searchText == value) return;
            _searchText = value ?? "";
            _searchTerms = _searchText.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            FlatRows?.Refresh();
            Notify(nameof(SearchText));
        }
    }
    /// <summary>
    /// Merges row property changes into one FlatRows refresh at DataBind priority; while one is
    /// queued, further changes add nothing. Changes raised during Refresh are ignored because
    /// Refresh refreshes FlatRows itself.
    /// </summary>
    private void FlatRowChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_refreshing) return;
        if (!_presentationActive) { _presentationDirty = true; return; }
        var dispatcher = Dispatcher.CurrentDispatcher;
        if (_rowRefresh is not null) return;
        _rowRefresh = dispatcher.BeginInvoke(DispatcherPriority.DataBind, () =>
        {
            _rowRefresh = null;
            if (_presentationActive)
                FlatRows?.Refresh();
        });
    }
    /// <summary>
    /// Filter for FlatRows. Non-row values are rejected and no terms lets every row pass. Each term
    /// must occur case-insensitively in at least one field, so "door red" matches a row whose
    /// DisplayName contains "Door" and whose GroupName contains "Red". Null fields never match.
    /// </summary>
    private bool MatchesSearch(object? value)
    {
        if (value is not RoomHierarchyRow row) return false;
        if (_searchTerms.Length == 0) return true;
        var fields = new[]
        {
            row.DisplayName, row.Item.Id, row.TypeName, row.GroupName, row.SubgroupName,
            row.DeviceId, row.ChannelName, row.Item.GridProperties
        };
        return _searchTerms.All(term => fields.Any(text => text?.Contains(term, StringComparison.OrdinalIgnoreCase) == true));
    }
    /// <summary>
    /// The filter view wraps Rows, so searching hides rows without removing them. The handlers are
    /// weak, so the director and the overview do not keep this view model alive. The final Refresh
    /// builds the initial content.
    /// </summary>
    public RoomHierarchyGridViewModel(RoomDirector director, bool isFlatView = false)
    {
        _director = director;
        IsFlatView = isFlatView;
        if (IsFlatView)
        {
            var rows = new ListCollectionView(Rows) { Filter = MatchesSearch };
            FlatRows = rows;
        }
        _selectedGroup = Hierarchy.Root;
        WeakEventManager<RoomOrganizationTracker, EventArgs>.AddHandler(director.OrganizationTracker, nameof(RoomOrganizationTracker.Changed), OrganizationChanged);
        WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>.AddHandler(Hierarchy, nameof(INotifyPropertyChanged.PropertyChanged), HierarchyChanged);
        WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>.AddHandler(director, nameof(INotifyPropertyChanged.PropertyChanged), DirectorChanged);
        Refresh();
    }
    private bool _showLocksSwitchesOperations;
    /// <summary>
    /// Toggling a category of logic components changes which items pass IsVisibleItem, so the rows
    /// are rebuilt.
    /// </summary>
    public bool ShowLocksSwitchesOperations
    {
        get => _showLocksSwitchesOperations;
        set
        {
            if (_showLocksSwitchesOperations == value) return;
            _showLocksSwitchesOperations = value;
            Refresh();
            Notify(nameof(ShowLocksSwitchesOperations));
        }
    }
    private bool _showPuzzlesActionsExperiences;
    public bool ShowPuzzlesActionsExperiences
    {
        get => _showPuzzlesActionsExperiences;
        set
        {
            if (_showPuzzlesActionsExperiences == value) return;
            _showPuzzlesActionsExperiences = value;
            Refresh();
            Notify(nameof(ShowPuzzlesActionsExperiences));
        }
    }
    /// <summary>
    /// RoomObjectEffect items are always hidden and other non-logic items are always shown. Logic
    /// components are shown only when the toggle for their presentation type is on, and other
    /// presentation types never are.
    /// </summary>
    private bool IsVisibleItem(ObjectModel item)
    {
        if (item.ResourceType == ResourceType.RoomObjectEffect) return false;
        if (item is not LogicComponentModel logic) return true;
        return logic.PresentationType switch
        {
            PresentationType.Puzzle or PresentationType.Action or PresentationType.Experience => ShowPuzzlesActionsExperiences,
            PresentationType.Lock or PresentationType.Operation or PresentationType.Switch => ShowLocksSwitchesOperations,
            _ => false
        };
    }
    private RoomOrganizationNodeModel _selectedGroup;
    /// <summary>
    /// Ignores null, the current value and groups outside Groups. _selectingGroup is set while the
    /// selection is pushed to the overview, so HierarchyChanged ignores the echo, and the finally
    /// block resets it even on an exception. After Refresh, the general section becomes the
    /// selected subgroup.
    /// </summary>
    public RoomOrganizationNodeModel SelectedGroup
    {
        get => _selectedGroup;
        set
        {
            if (value is null || value == _selectedGroup || !Groups.Contains(value)) return;
            _selectedGroup = value;
            SelectedRow = null;
            _selectedSubgroup = null;
            _selectingGroup = true;
            try { Hierarchy.SelectedItem = value; } finally { _selectingGroup = false; }
            Refresh();
            _selectedSubgroup = Subgroups.FirstOrDefault(group => group.Node is null);
            Notify(nameof(SelectedGroup));
            Notify(nameof(SelectedSubgroup));
            Notify(nameof(CanDeleteSubgroup));
        }
    }
    private RoomSubgroup? _selectedSubgroup;
    /// <summary>
    /// A non-null section clears the row selection and points the overview at its node, or at the
    /// group for the general section. Setting null leaves the overview untouched.
    /// </summary>
    public RoomSubgroup? SelectedSubgroup
    {
        get => _selectedSubgroup;
        set
        {
            if (_selectedSubgroup == value) return;
            _selectedSubgroup = value;
            if (value is not null) { SelectedRow = null; Hierarchy.SelectedItem = value.Node ?? SelectedGroup; }
            Notify(nameof(SelectedSubgroup));
            Notify(nameof(CanDeleteSubgroup));
        }
    }
    /// <summary>
    /// Only real subgroup sections, whose Node is set, can be deleted, and only while editing is
    /// allowed.
    /// </summary>
    public bool CanDeleteSubgroup => SelectedSubgroup?.Node is not null && CanEdit;
    public bool CanEdit => _director.CurrentRoom is not null && _director.ProjectContentEditingEnabled
        && _director.ResourceEditEnabled;
    private RoomHierarchyRow? _selectedRow;
    public RoomHierarchyRow? SelectedRow
    {
        get => _selectedRow;
        set
        {
            // Reassigning the current row pushes its item to the source list again without raising
            // notifications, so clicking a selected row reselects its item there.
            if (_selectedRow == value) { if (value is not null) SelectSource(value.Item); return; }
            _selectedRow = value;
            SelectSource(value?.Item);
            Notify(nameof(SelectedRow));
            Notify(nameof(PropertiesRow));
        }
    }
    public RoomHierarchyRow? PropertiesRow => SelectedRow;

    /// <summary>
    /// Routes the item to the view model of its type. Logic components, other types and null select
    /// nothing.
    /// </summary>
    private void SelectSource(ObjectModel? item)
    {
        switch (item)
        {
            case InputModel input: _director.InputViewModel.SelectedItem = input; break;
            case OutputModel output: _director.OutputViewModel.SelectedItem = output; break;
            case LightModel light: _director.LightViewModel.SelectedItem = light; break;
            case ControlObjectModel control: _director.ControlObjectViewModel.SelectedItem = control; break;
            case RfidModel rfid: _director.RfidViewModel.SelectedItem = rfid; break;
            case SensorModel sensor: _director.SensorViewModel.SelectedItem = sensor; break;
            case TextInputModel text: _director.TextInputViewModel.SelectedItem = text; break;
            case ExternalObjectModel external: _director.ExternalObjectViewModel.SelectedItem = external; break;
            case InternalObjectModel internal_: _director.InternalObjectViewModel.SelectedItem = internal_; break;
        }
    }
    private void OrganizationChanged(object? sender, EventArgs e) => Refresh();
    /// <summary>
    /// Closing the room releases all presentation. A change to any of the three inputs of CanEdit
    /// re-raises CanEdit and CanDeleteSubgroup.
    /// </summary>
    private void DirectorChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(RoomDirector.CurrentRoom) && _director.CurrentRoom is null) ReleasePresentation();
        if (e.PropertyName is nameof(RoomDirector.CurrentRoom) or nameof(RoomDirector.ResourceEditEnabled)
            or nameof(RoomDirector.ProjectContentEditingEnabled)) { Notify(nameof(CanEdit)); Notify(nameof(CanDeleteSubgroup)); }
    }
    /// <summary>
    /// Detaches FlatRowChanged from every cached row before the cache is cleared. It marks the
    /// presentation dirty so that the next activation rebuilds it, and it assigns the selection
    /// fields directly, with notifications raised by hand.
    /// </summary>
    private void ReleasePresentation()
    {
        _rowRefresh?.Abort();
        _rowRefresh = null;
        foreach (var row in _cache.Values) row.PropertyChanged -= FlatRowChanged;
        _cache.Clear();
        _groups.Clear();
        _presentedGroup = null;
        Rows.Clear();
        GroupedRows.Clear();
        Subgroups.Clear();
        Groups.Clear();
        Notify(nameof(HasUngroupedObjects));
        SelectedRow = null;
        _selectedSubgroup = null;
        _selectedGroup = Hierarchy.Root;
        _presentationDirty = true;
        Notify(nameof(SelectedGroup));
        Notify(nameof(SelectedSubgroup));
    }
    /// <summary>
    /// Reacts only in grouped view, and only to SelectedItem changes that this view model did not
    /// cause. A subgroup node maps to its parent group: selecting subgroup Shelf under group Hall
    /// makes Hall the selected group and Shelf's section the selected subgroup.
    /// </summary>
    private void HierarchyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (IsFlatView || _refreshing || _selectingGroup) return;
        if (e.PropertyName != nameof(RoomOverviewViewModel.SelectedItem)) return;
        var node = Hierarchy.SelectedItem;
        var area = node.Kind is RoomOrganizationNodeKind.Subgroup ? node.Parent! : node;
        if (_selectedGroup != area)
        {
            _selectedGroup = area;
            SelectedRow = null;
            Notify(nameof(SelectedGroup));
        }
        Refresh();
        SelectedSubgroup = Subgroups.FirstOrDefault(g => node.Kind is RoomOrganizationNodeKind.Subgroup ? g.Node == node : g.Node is null);
    }
    /// <summary>
    /// Returns at once while a refresh is running or while the tracker defers refreshes. When
    /// inactive it only marks the presentation dirty. Any queued flat-row refresh is aborted
    /// because this method refreshes FlatRows itself.
    /// </summary>
    public void Refresh()
    {
        if (_refreshing || _director.OrganizationTracker.IsRefreshDeferred) return;
        if (!_presentationActive) { _presentationDirty = true; return; }
        _presentationDirty = false;
        _rowRefresh?.Abort();
        _rowRefresh = null;
        _refreshing = true;
        try
        {
            var selected = SelectedRow;
            // When the selected row's item is the assignment the tracker is editing, the grouped
            // view follows that item to its new group and subgroup.
            var reselectGroup = !IsFlatView && selected is not null && _director.OrganizationTracker.AssignmentBeingEdited == selected.Item;
            // The root comes first, followed by its direct children.
            var groups = Hierarchy.Root.Children.Prepend(Hierarchy.Root).ToArray();
            Sync(Groups, groups);
            if (reselectGroup)
            {
                // The group is found by matching the item's Group id, with the root as the
                // fallback when nothing matches.
                _selectedGroup = groups.FirstOrDefault(g => g.Id == selected!.Item.Group) ?? Hierarchy.Root;
                Hierarchy.SelectedItem = _selectedGroup;
                Notify(nameof(SelectedGroup));
            }
            // A selected group that no longer exists falls back to the root.
            if (!groups.Contains(_selectedGroup)) { _selectedGroup = Hierarchy.Root; Notify(nameof(SelectedGroup)); }
            var configuration = Hierarchy.ToConfiguration();
            var locks = _director.LogicComponentViewModel.LockCollection;
            var alive = new HashSet<(ObjectModel, string)>();
            var ordered = new List<RoomHierarchyRow>();
            foreach (var item in _director.OrganizationTracker.Items.Where(IsVisibleItem))
            {
                IReadOnlyList<RoomPlacement> placements;
                // Items whose placement cannot be resolved are skipped, and their rows are later
                // dropped as not alive.
                try { placements = RoomPlacementResolver.Resolve(configuration, item, locks); }
                catch (InvalidDataException) { continue; }
                foreach (var placement in placements)
                {
                    var key = (item, placement.OwnerLockId);
                    alive.Add(key);
                    if (!_cache.TryGetValue(key, out var row))
                    {
                        _cache[key] = row = new RoomHierarchyRow(item, placement.OwnerLockId);
                        // Only the flat view watches rows, so that edits can re-run the search
                        // filter.
                        if (IsFlatView) row.PropertyChanged += FlatRowChanged;
                    }
                    // Every placed row is updated, including rows outside the selected group, so
                    // cached rows stay current across group switches.
                    row.Update(placement, configuration, locks, Hierarchy.Root.Name, IsFlatView);
                    // In grouped view only rows of the selected group are kept; a null placement
                    // group is compared as an empty string with the group's Id.
                    if (!IsFlatView && (placement.Group ?? "") != SelectedGroup.Id) continue;
                    ordered.Add(row);
                }
            }
            // Removes rows whose item and lock pair was not placed in this pass, detaching the
            // flat-view handler first.
            foreach (var key in _cache.Keys.Except(alive).ToArray())
            {
                if (IsFlatView) _cache[key].PropertyChanged -= FlatRowChanged;
                _cache.Remove(key);
            }
            // Rows are ordered by display name and then by id, both ignoring case, and then by
            // owner lock id.
            var ungrouped = ordered
                .OrderBy(r => r.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(r => r.Item.Id, StringComparer.OrdinalIgnoreCase)
                .ThenBy(r => r.OwnerLockId).ToArray();
            Synchronize(Rows, ungrouped);
            FlatRows?.Refresh();
            if (IsFlatView)
            {
                // A selected row that the search filter now hides is deselected.
                if (SelectedRow is not null && !FlatRows.Contains(SelectedRow)) SelectedRow = null;
                Notify(nameof(CanEdit));
                return;
            }
            var subgroupNodes = Hierarchy.SubgroupsFor(SelectedGroup).OrderBy(n => n.Name, StringComparer.OrdinalIgnoreCase).ToArray();
            // Covers every group and all of its subgroups, so sections of groups that are not
            // selected survive in _groups.
            var allNodes = groups.SelectMany(Hierarchy.SubgroupsFor).Concat(groups).ToHashSet();
            foreach (var stale in _groups.Keys.Where(n => !allNodes.Contains(n)).ToArray()) _groups.Remove(stale);
            var sections = new List<RoomSubgroup>();
            // The general section comes first, followed by the subgroups in name order.
            foreach (var node in subgroupNodes.Prepend(SelectedGroup))
            {
                bool general = node == SelectedGroup;
                if (!_groups.TryGetValue(node, out var section)) _groups[node] = section = new RoomSubgroup(general ? null : node);
                // The general section takes rows with no subgroup, and each subgroup section takes
                // rows whose Subgroup equals its node's Id.
                Synchronize(section.Rows, [.. ungrouped.Where(r =>
                    general ? string.IsNullOrEmpty(r.Subgroup) : r.Subgroup == node.Id)]);
                sections.Add(section);
            }
            Sync(Subgroups, sections.ToArray());
            // The general section itself is left out because its rows appear directly ahead of the
            // subgroup sections.
            var grouped = ungrouped.Where(row => string.IsNullOrEmpty(row.Subgroup)).Cast<object>()
                .Concat(sections.Where(group => group.Node is not null))
                .ToArray();
            // A group switch produces one Reset event, while the same group is diffed in place so
            // that expanded sections and scrolling are kept.
            if (_presentedGroup != SelectedGroup) ((GroupedRowCollection)GroupedRows).Replace(grouped);
            else Sync(GroupedRows, grouped);
            _presentedGroup = SelectedGroup;
            Notify(nameof(HasUngroupedObjects));
            if (reselectGroup)
            {
                // The section that now holds the edited row is expanded and becomes the overview
                // selection.
                _selectedSubgroup = Subgroups.FirstOrDefault(g => g.Rows.Contains(selected!));
                if (_selectedSubgroup is not null) _selectedSubgroup.IsExpanded = true;
                Hierarchy.SelectedItem = _selectedSubgroup?.Node ?? SelectedGroup;
                Notify(nameof(SelectedSubgroup));
            }
            else if (SelectedSubgroup is not null && !Subgroups.Contains(SelectedSubgroup)) SelectedSubgroup = null;
            // The previous row stays selected only if it is still cached, and reassigning it
            // re-pushes its item to the source list.
            SelectedRow = selected is not null && _cache.Values.Contains(selected) ? selected : null;
            // Raised explicitly because the setter skips notification when the value is unchanged.
            if (reselectGroup) Notify(nameof(SelectedRow));
            Notify(nameof(CanDeleteSubgroup));
            Notify(nameof(CanEdit));
        }
        finally { _refreshing = false; }
    }
    /// <summary>
    /// Requires editing rights, a non-empty item set, an area in Groups and, if given, a subgroup
    /// under that area. Every item must be tracked and visible, and logic components also need
    /// LogicEditEnabled.
    /// </summary>
    internal bool CanMoveItems(IReadOnlyCollection<ObjectModel> items, RoomOrganizationNodeModel area, RoomOrganizationNodeModel? element)
    {
        if (!CanEdit || items.Count == 0 || !Groups.Contains(area)) return false;
        if (element is not null && !Hierarchy.SubgroupsFor(area).Contains(element)) return false;
        return items.All(item => _director.OrganizationTracker.Items.Contains(item) && IsVisibleItem(item)
            && (item is not LogicComponentModel || _director.LogicEditEnabled));
    }
    /// <summary>
    /// Subgroup is cleared before Group changes and set afterwards, so an item never carries its
    /// old subgroup under its new group. The root is stored as a null group.
    /// </summary>
    internal bool MoveItems(IReadOnlyCollection<ObjectModel> items, RoomOrganizationNodeModel area, RoomOrganizationNodeModel? element)
    {
        if (!CanMoveItems(items, area, element)) return false;
        using var deferred = _director.OrganizationTracker.DeferRefresh();
        foreach (var item in items)
        {
            item.Subgroup = null;
            item.Group = area == Hierarchy.Root ? null : area.Id;
            item.Subgroup = element?.Id;
        }
        return true;
    }
    /// <summary>
    /// The node must be a subgroup currently under its parent and the target another group in
    /// Groups. No subgroup there may share its name ignoring case, so Shelf and shelf clash. A
    /// subgroup holding logic components needs LogicEditEnabled.
    /// </summary>
    internal bool CanMoveSubgroup(RoomOrganizationNodeModel? element, RoomOrganizationNodeModel area)
    {
        if (!CanEdit || element?.Kind is not RoomOrganizationNodeKind.Subgroup || element.Parent is null
            || !Groups.Contains(area) || area == element.Parent || !Hierarchy.SubgroupsFor(element.Parent).Contains(element)) return false;
        if (Hierarchy.SubgroupsFor(area).Any(existing => string.Equals(existing.Name, element.Name, StringComparison.OrdinalIgnoreCase))) return false;
        return _director.LogicEditEnabled || !_director.OrganizationTracker.Items.Any(i => i.Subgroup == element.Id && i is LogicComponentModel);
    }
    /// <summary>
    /// The parent and the owned items are captured before the move. The items' Group follows the
    /// subgroup while their Subgroup id stays the same, and an overview selection on the moved
    /// subgroup falls back to the old parent.
    /// </summary>
    internal bool MoveSubgroup(RoomOrganizationNodeModel? element, RoomOrganizationNodeModel area)
    {
        if (!CanMoveSubgroup(element, area)) return false;
        using var deferred = _director.OrganizationTracker.DeferRefresh();
        var owned = _director.OrganizationTracker.Items.Where(i => i.Subgroup == element!.Id).ToArray();
        var parent = element!.Parent!;
        Hierarchy.MoveSubgroupTo(element, area);
        foreach (var item in owned) item.Group = area == Hierarchy.Root ? null : area.Id;
        if (Hierarchy.SelectedItem == element) Hierarchy.SelectedItem = parent;
        return true;
    }
    /// <summary>
    /// Returns an error message, or null on success. Tracker items are checked too, so hidden items
    /// also block deletion.
    /// </summary>
    public string? DeleteSelectedSubgroup()
    {
        if (!CanDeleteSubgroup) return "This Subgroup cannot be deleted.";
        var element = SelectedSubgroup!.Node!;
        if (SelectedSubgroup.Rows.Count > 0 || _director.OrganizationTracker.Items.Any(i => i.Subgroup == element.Id))
            return "This Subgroup is not empty and cannot be deleted.";
        Hierarchy.DeleteSubgroup(element);
        Refresh();
        return null;
    }
    /// <summary>
    /// Only direct children of the root qualify. Child nodes, visible rows of the group, or any
    /// item carrying its id block deletion.
    /// </summary>
    public string? DeleteSelectedGroup()
    {
        var group = SelectedGroup;
        if (!CanEdit || group == Hierarchy.Root || !Hierarchy.Root.Children.Contains(group)) return "This Group cannot be deleted.";
        if (group.Children.Count > 0 || Rows.Count > 0
            || _director.OrganizationTracker.Items.Any(i => i.Group == group.Id)) return "This Group is not empty and cannot be deleted.";
        Hierarchy.DeleteGroup(group);
        Refresh();
        return null;
    }
    /// <summary>
    /// Removes entries missing from ordered, then inserts or moves each entry to its index. With
    /// target A,B,C and ordered C,A, B is removed, giving A,C, and C moves to index 0, giving C,A.
    /// </summary>
    private static void Sync<T>(ObservableCollection<T> target, T[] ordered)
    {
        foreach (var item in target.Except(ordered).ToArray()) target.Remove(item);
        for (int i = 0; i < ordered.Length; i++)
        {
            var current = target.IndexOf(ordered[i]);
            if (current < 0) target.Insert(i, ordered[i]);
            else if (current != i) target.Move(current, i);
        }
    }
    /// <summary>
    /// Works like Sync, but the rows to remove are found through a hash set of wanted rows.
    /// </summary>
    private static void Synchronize(ObservableCollection<RoomHierarchyRow> target, RoomHierarchyRow[] ordered)
    {
        var wanted = ordered.ToHashSet();
        foreach (var row in target.Where(row => !wanted.Contains(row)).ToArray())
            target.Remove(row);
        for (int i = 0; i < ordered.Length; i++)
        {
            var current = target.IndexOf(ordered[i]);
            if (current < 0) target.Insert(i, ordered[i]);
            else if (current != i) target.Move(current, i);
        }
    }
    /// <summary>
    /// Replace swaps the whole content with one Reset event instead of one event per item, and does
    /// nothing when the sequence is unchanged. CheckReentrancy throws if a change handler modifies
    /// the collection.
    /// </summary>
    private sealed class GroupedRowCollection : ObservableCollection<object>
    {
        internal void Replace(object[] rows)
        {
            if (this.SequenceEqual(rows)) return;
            CheckReentrancy();
            Items.Clear();
            foreach (var row in rows) Items.Add(row);
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(
                System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
        }
    }
    private void Notify(string property) => PropertyChanged?.Invoke(this, new(property));
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Releases the presentation first and then leaves it inactive, so later refresh requests only
    /// mark it dirty; finally the weak handlers are detached.
    /// </summary>
    public void Dispose()
    {
        ReleasePresentation();
        _presentationActive = false;
        WeakEventManager<RoomOrganizationTracker, EventArgs>.RemoveHandler(_director.OrganizationTracker, nameof(RoomOrganizationTracker.Changed), OrganizationChanged);
        WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>.RemoveHandler(Hierarchy, nameof(INotifyPropertyChanged.PropertyChanged), HierarchyChanged);
        WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>.RemoveHandler(_director, nameof(INotifyPropertyChanged.PropertyChanged), DirectorChanged);
    }
}
