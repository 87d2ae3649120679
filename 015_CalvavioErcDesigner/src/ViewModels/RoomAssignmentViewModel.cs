/*
 * Drives the group and subgroup pickers for one Subject object. Groups lists the organization root
 * first and then its child groups, and Subgroups lists a "(No subgroup)" entry first and then the
 * subgroups of the selected group. Picker setters write the new assignment through the tracker's
 * EditAssignment, and CreateSubgroup adds a subgroup under the current group and assigns the
 * subject to it. Tracker changes, director changes and the subject's organization changes all lead
 * to Refresh, which re-raises every bound property. The _refreshing and _editing flags stop writes
 * coming back from bindings during a refresh and stop refreshes from running in the middle of an
 * edit.
 */
using System.ComponentModel;
using System.Windows;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Services;

namespace Calvavio.ErcDesigner.ViewModels;

/// <summary>Stateful organization binding for one object.</summary>
public sealed class RoomAssignmentViewModel : INotifyPropertyChanged
{
    private readonly RoomDirector _director;
    private ObjectModel? _subject;
    private bool _refreshing;
    private bool _editing;
    /// <summary>
    /// Sentinel with an empty id. It is the selection when the subject's subgroup is not found, and
    /// choosing it stores a null Subgroup.
    /// </summary>
    private readonly RoomOrganizationNodeModel _none = new("", "(No subgroup)", RoomOrganizationNodeKind.Subgroup, null);

    public event PropertyChangedEventHandler? PropertyChanged;

    public RoomAssignmentViewModel(RoomDirector director)
    {
        _director = director;
        WeakEventManager<RoomOrganizationTracker, EventArgs>.AddHandler(
            director.OrganizationTracker, nameof(RoomOrganizationTracker.Changed), Changed);
        WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>.AddHandler(
            director, nameof(RoomDirector.PropertyChanged), DirectorChanged);
    }

    /// <summary>
    /// Moves the property subscription from the old subject to the new one, then refreshes, so the
    /// pickers always reflect the current subject.
    /// </summary>
    public ObjectModel? Subject
    {
        get => _subject;
        set
        {
            if (_subject != null)
                WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>
                    .RemoveHandler(_subject, nameof(INotifyPropertyChanged.PropertyChanged), SubjectChanged);
            _subject = value;
            if (_subject != null)
                WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>
                    .AddHandler(_subject, nameof(INotifyPropertyChanged.PropertyChanged), SubjectChanged);
            Refresh();
        }
    }
    private RoomOrganizationNodeModel Root => _director.RoomOverviewViewModel.Root;
    /// <summary>
    /// Builds a new list on every read, with the root placed ahead of its children.
    /// </summary>
    public IEnumerable<RoomOrganizationNodeModel> Groups => [.. Root.Children.Prepend(Root)];
    private IEnumerable<RoomOrganizationNodeModel> GroupSubgroups => _director.RoomOverviewViewModel.SubgroupsFor(SelectedGroup);
    public IEnumerable<RoomOrganizationNodeModel> Subgroups => [.. GroupSubgroups.Prepend(_none)];
    /// <summary>
    /// Logic components depend on LogicEditEnabled and every other object on ResourceEditEnabled,
    /// in addition to an open room and project editing.
    /// </summary>
    public bool CanEdit => Subject != null && _director.CurrentRoom != null
        && _director.ProjectContentEditingEnabled
        && (Subject is LogicComponentModel ? _director.LogicEditEnabled : _director.ResourceEditEnabled);

    public RoomOrganizationNodeModel SelectedGroup
    {
        get
        {
            // The subgroup wins over the stored Group: a subgroup found under child "g2" selects
            // "g2" even if Group says "g1". Otherwise the child whose Id equals Group is used, and
            // Root is the fallback.
            if (Root.Subgroups.Any(e => e.Id == Subject?.Subgroup)) return Root;
            var group = Root.Children.FirstOrDefault(a => a.Children.Any(e => e.Id == Subject?.Subgroup));
            return group
                ?? Root.Children.FirstOrDefault(a => a.Id == Subject?.Group)
                ?? Root;
        }
        set
        {
            // Writes made during a refresh or an edit are dropped. So are writes when editing is
            // off, null values, and nodes that are neither Root nor a child of Root.
            if (_refreshing || _editing || !CanEdit || value == null || (value != Root && !Root.Children.Contains(value))) return;
            _editing = true;
            try
            {
                var subject = Subject!;
                // Computed before the edit. Moving to another group clears the subgroup, which
                // belonged to the old group, while reselecting the same group keeps it.
                var changedGroup = value != SelectedGroup;
                _director.OrganizationTracker.EditAssignment(subject, () =>
                {
                    if (changedGroup)
                        subject.Subgroup = null;
                    subject.Group = value == Root ? null : value.Id;
                });
            }
            finally { _editing = false; Refresh(); }
        }
    }

    public RoomOrganizationNodeModel SelectedSubgroup
    {
        // Looks only among the selected group's subgroups, so a subgroup outside that group shows
        // as "(No subgroup)".
        get => GroupSubgroups.FirstOrDefault(e => e.Id == Subject?.Subgroup) ?? _none;
        set
        {
            // Only the sentinel or a subgroup of the currently selected group is accepted.
            if (_refreshing || _editing || !CanEdit || value == null || (value != _none && !GroupSubgroups.Contains(value))) return;
            _editing = true;
            try
            {
                var subject = Subject!;
                var group = SelectedGroup;
                _director.OrganizationTracker.EditAssignment(subject, () =>
                {
                    // Group is written too, so a group that was derived from the subgroup is also
                    // stored in the subject's Group.
                    subject.Group = group == Root ? null : group.Id;
                    subject.Subgroup = value == _none ? null : value.Id;
                });
            }
            finally { _editing = false; Refresh(); }
        }
    }

    /// <summary>
    /// Throws instead of ignoring the call when editing is off. The subgroup is created under the
    /// current group before the subject is pointed at its new Id.
    /// </summary>
    internal void CreateSubgroup(string name)
    {
        if (!CanEdit) throw new InvalidOperationException("This object cannot be edited right now.");
        var subject = Subject!;
        var group = SelectedGroup;
        // Suppresses the refreshes that the subject's own change events would trigger, leaving one
        // Refresh at the end.
        _editing = true;
        try
        {
            var created = _director.RoomOverviewViewModel.AddSubgroupTo(group, name);
            subject.Group = group == Root ? null : group.Id;
            subject.Subgroup = created.Id;
        }
        finally { _editing = false; Refresh(); }
    }

    private void Changed(object? sender, EventArgs e) => Refresh();
    private void DirectorChanged(object? sender, PropertyChangedEventArgs e) => Refresh();
    private void SubjectChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ObjectModel.Group) or nameof(ObjectModel.Subgroup) or
            nameof(ObjectModel.IsOrganizationInherited) or nameof(ObjectModel.OrganizationOwnerDescription))
            Refresh();
    }
    /// <summary>
    /// Returns early while refreshing or editing. During the notifications _refreshing makes the
    /// setters ignore the values that bindings write back.
    /// </summary>
    private void Refresh()
    {
        if (_refreshing || _editing) return;
        _refreshing = true;
        try
        {
            foreach (var p in new[] { nameof(Subject), nameof(Groups), nameof(Subgroups), nameof(SelectedGroup), nameof(SelectedSubgroup), nameof(CanEdit) })
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
        }
        finally { _refreshing = false; }
    }
}
