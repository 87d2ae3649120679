/*
 * Keeps an editable tree of a room's organization: one fixed Root node whose Children are the
 * custom groups and whose Subgroups list holds subgroups that sit directly under the room, while
 * each group holds its own subgroups in Children. SetRoom fills the tree from a room's
 * configuration, and ToConfiguration or SaveRoom writes it back. Every edit first checks that the
 * nodes involved are still attached and that names are unique among siblings, ignoring case.
 * SelectedItem is never null, because it falls back to Root. RoomSubgroup wraps a node, or null
 * for the default bucket, as a folder row and passes on the node's name changes.
 */
using Calvavio.ErcDesigner.DataModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace Calvavio.ErcDesigner.ViewModels
{
    /// <summary>
    /// Folder row for one subgroup, or for the default bucket when Node is null; the row-style
    /// members return empty or null values so it can sit in the same hierarchy as other rows.
    /// </summary>
    public sealed class RoomSubgroup : INotifyPropertyChanged
    {
        public RoomSubgroup(RoomOrganizationNodeModel node)
        {
            Node = node;

            if (node != null)
            {
                // The handler is registered weakly, so the node's event does not keep this row
                // alive.
                WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>
                    .AddHandler(node, nameof(node.PropertyChanged), NodeChanged);
            }
        }

        public RoomOrganizationNodeModel Node { get; }
        public ObservableCollection<RoomHierarchyRow> Rows { get; } = new();

        public string Name => Node?.Name ?? RoomOverviewViewModel.DefaultSubgroupName;
        public string DisplayName => Name;
        public bool IsFolder => true;
        public int SortRank => 1;

        public ObjectModel Item => null;
        public LogicComponentModel LogicComponent => null;
        public string TypeName => string.Empty;
        public string SubtypeName => string.Empty;
        public string DeviceId => string.Empty;
        public string ChannelName => string.Empty;
        public string GroupName => string.Empty;
        public string SubgroupName => string.Empty;
        /// <summary>
        /// Only the default bucket, which has no Node, shows a description; real subgroups return
        /// null.
        /// </summary>
        public string Description =>
            Node == null ? RoomOverviewViewModel.DefaultSubgroupDescription : null;

        private bool _isExpanded = true;

        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                // Returning early when the value is unchanged avoids a needless notification.
                if (_isExpanded == value)
                {
                    return;
                }

                _isExpanded = value;
                PropertyChanged?.Invoke(
                    this, new PropertyChangedEventArgs(nameof(IsExpanded)));
            }
        }

        private void NodeChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the node's Name change is passed on, and both Name and DisplayName are raised
            // because DisplayName mirrors Name.
            if (e.PropertyName == nameof(Name))
            {
                PropertyChanged?.Invoke(this,
                    new PropertyChangedEventArgs(nameof(Name)));
                PropertyChanged?.Invoke(this,
                    new PropertyChangedEventArgs(nameof(DisplayName)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    public sealed class RoomOverviewViewModel : INotifyPropertyChanged
    {
        public const string MainGroupName = "(General)";
        public const string DefaultSubgroupName = "(No subgroup)";
        public const string DefaultSubgroupDescription =
            "Objects without a Subgroup appear directly in their Group.";

        /// <summary>
        /// A single Root instance is reused across rooms; it has an empty id, the Room kind and no
        /// parent, and SetRoom resets its name.
        /// </summary>
        public RoomOrganizationNodeModel Root { get; } = new(
            "", MainGroupName, RoomOrganizationNodeKind.Room, null);

        public IEnumerable<RoomOrganizationNodeModel> Roots => [Root];

        private RoomOrganizationNodeModel _selectedItem;

        public RoomOverviewViewModel()
        {
            _selectedItem = Root;
        }

        public RoomOrganizationNodeModel SelectedItem
        {
            get => _selectedItem;

            set
            {
                // Null falls back to Root; all three notifications are raised on every set, even
                // if the value is unchanged, because both Can properties depend on the selection.
                _selectedItem = value ?? Root;

                foreach (string property in
                    new[] { nameof(SelectedItem), nameof(CanAddSubgroup), nameof(CanRename) })
                {
                    PropertyChanged?.Invoke(
                        this, new PropertyChangedEventArgs(property));
                }
            }
        }

        /// <summary>
        /// Resolves the selection to the group that new subgroups would go into: a subgroup maps to
        /// its parent, which may be Root, and a Room node maps to Root.
        /// </summary>
        private RoomOrganizationNodeModel SelectedGroup =>
            SelectedItem.Kind switch
            {
                RoomOrganizationNodeKind.Group => SelectedItem,
                RoomOrganizationNodeKind.Subgroup => SelectedItem.Parent,
                _ => Root
            };

        /// <summary>
        /// Root keeps its subgroups in Subgroups because its Children hold the groups; every other
        /// group keeps its subgroups in Children.
        /// </summary>
        public IEnumerable<RoomOrganizationNodeModel> SubgroupsFor(
            RoomOrganizationNodeModel group)
            => group == Root ? Root.Subgroups : group.Children;

        /// <summary>
        /// False when the selection resolves to a group that is no longer in Root.Children.
        /// </summary>
        public bool CanAddSubgroup =>
            SelectedGroup == Root || Root.Children.Contains(SelectedGroup);

        /// <summary>
        /// The Room node can never be renamed; a group or subgroup can be renamed only while it is
        /// still attached where it belongs.
        /// </summary>
        public bool CanRename => SelectedItem.Kind switch
        {
            RoomOrganizationNodeKind.Group => Root.Children.Contains(SelectedItem),
            RoomOrganizationNodeKind.Subgroup => SelectedItem.Parent != null &&
                SubgroupsFor(SelectedItem.Parent).Contains(SelectedItem),
            _ => false
        };

        /// <summary>
        /// The id is a new GUID in "N" format (32 hex digits, no dashes), and assigning
        /// SelectedItem selects the new group and raises the selection notifications.
        /// </summary>
        public RoomOrganizationNodeModel AddGroup(string name)
        {
            name = ValidateName(name, Root.Children);
            var group = new RoomOrganizationNodeModel(
                Guid.NewGuid().ToString("N"), name, RoomOrganizationNodeKind.Group, Root);
            Root.Children.Add(group);
            return SelectedItem = group;
        }

        public void ReorderGroups(IReadOnlyList<RoomOrganizationNodeModel> groups)
        {
            // Together these checks require groups to be an exact reordering of Root.Children:
            // same count, no duplicates, and only current members.
            if (groups == null || groups.Count != Root.Children.Count ||
                groups.Distinct().Count() != groups.Count ||
                groups.Any(group => !Root.Children.Contains(group)))
            {
                throw new ArgumentException(
                    "Choose each custom Group exactly once.", nameof(groups));
            }

            RoomOrganizationNodeModel[] ordered = groups.ToArray();
            // Each pass moves the wanted item into slot target, and earlier slots are already
            // final. Example: Children [A,B,C] with groups [C,A,B]: target 0 moves C from 2 to 0,
            // giving [C,A,B], and targets 1 and 2 are already in place.
            for (int target = 0; target < ordered.Length; target++)
            {
                int index = Root.Children.IndexOf(ordered[target]);
                if (index != target)
                {
                    Root.Children.Move(index, target);
                }
            }
        }

        /// <summary>
        /// Adds under SelectedGroup, so selecting a subgroup adds a sibling to it, and the new
        /// subgroup becomes selected.
        /// </summary>
        public RoomOrganizationNodeModel AddSubgroup(string name)
        {
            if (!CanAddSubgroup)
            {
                throw new InvalidOperationException("Choose a Group first.");
            }

            return SelectedItem = AddSubgroupTo(SelectedGroup, name);
        }

        /// <summary>
        /// Takes the group directly and leaves the selection alone; Root counts as a valid group.
        /// </summary>
        internal RoomOrganizationNodeModel AddSubgroupTo(
            RoomOrganizationNodeModel group, string name)
        {
            if (group != Root && !Root.Children.Contains(group))
            {
                throw new InvalidOperationException("Choose a Group first.");
            }

            name = ValidateName(name, SubgroupsFor(group));
            // The check runs on the trimmed name that ValidateName returns. Both "No subgroup" and
            // "(No subgroup)" are rejected, ignoring case, so a subgroup cannot share the default
            // bucket's name.
            if (IsReservedSubgroupName(name))
            {
                throw new ArgumentException(
                    "This name is reserved for objects without a Subgroup.");
            }

            var subgroup = new RoomOrganizationNodeModel(
                Guid.NewGuid().ToString("N"), name, RoomOrganizationNodeKind.Subgroup, group);
            if (group == Root)
            {
                Root.Subgroups.Add(subgroup);
            }
            else
            {
                group.Children.Add(subgroup);
            }

            return subgroup;
        }

        public void RenameSelected(string name)
        {
            if (!CanRename)
            {
                throw new InvalidOperationException("Room cannot be renamed.");
            }

            // The name is trimmed here because ValidateName only trims later; only subgroups are
            // checked against the reserved names.
            if (SelectedItem.Kind == RoomOrganizationNodeKind.Subgroup &&
                IsReservedSubgroupName(name?.Trim()))
            {
                throw new ArgumentException(
                    "This name is reserved for objects without a Subgroup.");
            }

            // Passing SelectedItem as except lets a node keep its own name or change only its
            // case, for example "Lights" to "lights".
            SelectedItem.Rename(ValidateName(name,
                SelectedItem.Kind == RoomOrganizationNodeKind.Subgroup
                    ? SubgroupsFor(SelectedItem.Parent)
                    : Root.Children,
                SelectedItem));
        }

        internal void MoveSubgroupTo(
            RoomOrganizationNodeModel subgroup, RoomOrganizationNodeModel group)
        {
            if (subgroup?.Kind != RoomOrganizationNodeKind.Subgroup ||
                subgroup.Parent == null ||
                !SubgroupsFor(subgroup.Parent).Contains(subgroup) ||
                (group != Root && !Root.Children.Contains(group)))
            {
                throw new InvalidOperationException(
                    "Choose a Subgroup and a Group first.");
            }

            // Called only for its exception when the target group already has a sibling of that
            // name; the subgroup itself is excluded, so a move into its current group passes. A
            // throw here leaves the tree unchanged.
            ValidateName(subgroup.Name, SubgroupsFor(group), subgroup);
            var from = subgroup.Parent == Root ? Root.Subgroups : subgroup.Parent.Children;
            var to = group == Root ? Root.Subgroups : group.Children;
            // Remove, re-parent, then add, so the subgroup ends up last in the target list.
            from.Remove(subgroup);
            subgroup.SetParent(group);
            to.Add(subgroup);
        }

        public void DeleteSubgroup(RoomOrganizationNodeModel subgroup)
        {
            // The subgroup must still be listed under its parent; otherwise nothing is removed.
            if (subgroup?.Kind != RoomOrganizationNodeKind.Subgroup ||
                subgroup.Parent == null ||
                !SubgroupsFor(subgroup.Parent).Contains(subgroup))
            {
                throw new InvalidOperationException("Choose a Subgroup first.");
            }

            var parent = subgroup.Parent;
            if (parent == Root)
            {
                Root.Subgroups.Remove(subgroup);
            }
            else
            {
                parent.Children.Remove(subgroup);
            }

            // After removal the parent, which may be Root, becomes selected.
            SelectedItem = parent;
        }

        internal void DeleteGroup(RoomOrganizationNodeModel group)
        {
            // Only an attached group with no subgroups can be deleted; Root itself never can.
            if (group == Root || !Root.Children.Contains(group) || group.Children.Count > 0)
            {
                throw new InvalidOperationException("Choose an empty Group first.");
            }

            Root.Children.Remove(group);
            SelectedItem = Root;
        }

        /// <summary>
        /// Returns the trimmed name. Example: "  Kitchen " becomes "Kitchen", but if a sibling is
        /// named "KITCHEN" it throws. The except node is skipped by reference.
        /// </summary>
        public static string ValidateName(
            string name, IEnumerable<RoomOrganizationNodeModel> siblings,
            RoomOrganizationNodeModel except = null)
        {
            name = name?.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("Enter a name.");
            }

            if (siblings.Any(node => node != except &&
                string.Equals(node.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new ArgumentException("This name is already used here.");
            }

            return name;
        }

        private static bool IsReservedSubgroupName(string name) =>
            string.Equals(name, "No subgroup", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(name, DefaultSubgroupName, StringComparison.OrdinalIgnoreCase);

        public void SetRoom(RoomModel room)
        {
            // The configuration is normalized before RoomOrganization is read. Validation runs
            // before CloseRoom, so if it throws, the tree already shown is not cleared.
            room.CreateConfiguration().NormalizeOrganization(true);
            var organization = room.RoomOrganization ?? new();
            organization.Validate();
            CloseRoom();

            Root.SetName(MainGroupName);

            foreach (var subgroup in organization.Subgroups ?? [])
            {
                Root.Subgroups.Add(new RoomOrganizationNodeModel(
                    subgroup.Id, subgroup.Name, RoomOrganizationNodeKind.Subgroup, Root));
            }

            foreach (var group in (organization.Groups ?? []).OrderBy(
                group => group.SortOrder < 0 ? int.MaxValue : group.SortOrder))
            {
                var groupNode = new RoomOrganizationNodeModel(
                    group.Id, group.Name, RoomOrganizationNodeKind.Group, Root);
                foreach (var subgroup in group.Subgroups ?? [])
                {
                    groupNode.Children.Add(new RoomOrganizationNodeModel(
                        subgroup.Id, subgroup.Name,
                        RoomOrganizationNodeKind.Subgroup, groupNode));
                }

                Root.Children.Add(groupNode);
            }
        }

        /// <summary>
        /// SortOrder is rewritten from list position, so saved groups always carry 0..n-1 in
        /// displayed order; the result is validated before it is returned.
        /// </summary>
        public Calvavio.ErcBasics.Config.CfgRoomOrganization ToConfiguration()
        {
            var configuration = new Calvavio.ErcBasics.Config.CfgRoomOrganization
            {
                Subgroups = Root.Subgroups
                    .Select(subgroup => new Calvavio.ErcBasics.Config.CfgRoomSubgroup
                    {
                        Id = subgroup.Id,
                        Name = subgroup.Name
                    })
                    .ToArray(),
                Groups = Root.Children
                    .Select((group, index) => new Calvavio.ErcBasics.Config.CfgRoomGroup
                    {
                        Id = group.Id,
                        Name = group.Name,
                        SortOrder = index,
                        Subgroups = group.Children
                            .Select(subgroup => new
                                Calvavio.ErcBasics.Config.CfgRoomSubgroup
                            {
                                Id = subgroup.Id,
                                Name = subgroup.Name
                            })
                            .ToArray()
                    })
                    .ToArray()
            };
            configuration.Validate();
            return configuration;
        }

        /// <summary>
        /// Replaces the room's whole organization with the current tree.
        /// </summary>
        public void SaveRoom(RoomModel room) =>
            room.RoomOrganization = ToConfiguration();

        /// <summary>
        /// Clears both of Root's lists; resetting SelectedItem raises the selection notifications,
        /// so bound views refresh.
        /// </summary>
        public void CloseRoom()
        {
            Root.Children.Clear();
            Root.Subgroups.Clear();
            SelectedItem = Root;
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
