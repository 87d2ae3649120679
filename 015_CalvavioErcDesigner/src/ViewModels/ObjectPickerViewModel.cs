/*
 * Lets a user pick one object from a candidate set by browsing groups, browsing types or searching
 * text. RebuildCandidates turns each distinct candidate into a choice with a resolved group,
 * subgroup name and type name, builds the sorted group and type lists, and repairs the navigation
 * state. Refresh then filters the choices by the active mode and raises change notifications.
 * Navigation lives in an ObjectPickerState supplied by the caller, so a draft made by CreateDraft
 * shares it. Selecting an object moves the navigation to show it, while a filter change drops a
 * selection the filter hides.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcBasics;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;

namespace Calvavio.ErcDesigner.ViewModels;

/// <summary>
/// Mutable navigation state that outlives a single picker; the text fields default to empty strings
/// so the search split works without null checks.
/// </summary>
public sealed class ObjectPickerState
{
    public string GroupId { get; set; } = "";
    public ObjectPickerMode Mode { get; set; }
    public ObjectPickerType? Type { get; set; }
    public string SearchText { get; set; } = "";
}

/// <summary>
/// A record, so equality is by value: Distinct, Types.Contains and the type filter treat two
/// instances with the same ResourceType and Name as one type.
/// </summary>
public sealed record ObjectPickerType(ResourceType Value, string Name);

/// <summary>
/// One selectable row; Refresh copies it with a different SubgroupFirst, and value equality keeps
/// the SelectedChoice lookups working on those copies.
/// </summary>
public sealed record ObjectPickerChoice(
    ObjectModel Item,
    RoomOrganizationNodeModel Group,
    string SubgroupName,
    string TypeName,
    bool SubgroupFirst = false)
{
    /// <summary>
    /// Logic components are shown by name, every other object by ID.
    /// </summary>
    public string Name => Item is LogicComponentModel ? Item.Name : Item.Id;

    /// <summary>
    /// With subgroup "Pumps" and name "P1" this gives "Pumps - P1" in group mode; the "(No
    /// subgroup)" marker gives just "P1".
    /// </summary>
    public string DisplayName => SubgroupFirst
        ? (SubgroupName == "(No subgroup)" ? Name : $"{SubgroupName} - {Name}")
        : Name;

    public string SuggestionName => SubgroupFirst ? DisplayName : Name;

    /// <summary>
    /// For example "Operation · Hall / Pumps", or "Operation · Hall" when there is no subgroup.
    /// </summary>
    public string Context => SubgroupName == "(No subgroup)"
        ? $"{TypeName} · {Group.Name}"
        : $"{TypeName} · {Group.Name} / {SubgroupName}";

    /// <summary>
    /// Joins name, ID, object name and context, so a search term can hit any of them.
    /// </summary>
    public string SearchLabel => $"{Name} {Item.Id} {Item.Name} {Context}";
}

    public sealed class ObjectPickerViewModel : INotifyPropertyChanged
    {
        private readonly ObjectPickerState _state;
        private ObjectPickerChoice[] _choices;
        private readonly IEnumerable<ObjectModel> _candidates;
        private readonly RoomOverviewViewModel _hierarchy;
        /// <summary>
        /// Re-entry guard, so a call to RebuildCandidates made while a rebuild is running returns
        /// at once.
        /// </summary>
        private bool _rebuilding;
        private readonly bool _alignOnRebuild;
        private ObjectPickerChoice[] _visibleChoices;
        public event PropertyChangedEventHandler PropertyChanged;
        public RoomOrganizationNodeModel[] Groups { get; private set; }
        public ObjectPickerType[] Types { get; private set; }
        public bool CanChooseType { get => Types?.Length > 1; }
        public ObjectPickerChoice[] Choices { get => _visibleChoices; }
        /// <summary>
        /// The draft shares the candidates, hierarchy and state object, so navigating in the draft
        /// changes this picker's state too.
        /// </summary>
        internal ObjectPickerViewModel CreateDraft(ObjectModel selected) => new(_candidates, _hierarchy, _state, selected, alignSelection: false);

        public ObjectPickerViewModel(IEnumerable<ObjectModel> candidates, RoomOverviewViewModel hierarchy, ObjectPickerState state, ObjectModel selectedObject, bool alignSelection = true)
        {
            _state = state;
            _candidates = candidates;
            _hierarchy = hierarchy;
            _alignOnRebuild = alignSelection;
            // Without alignment the selection is held back during the first rebuild, so the shared
            // state is neither realigned nor changed by it. The selection is then restored as
            // given.
            _selectedObject = alignSelection ? selectedObject : null;
            RebuildCandidates();
            if (!alignSelection)
            {
                _selectedObject = selectedObject;
                Refresh();
            }
        }
        public void RebuildCandidates()
        {
            if (_rebuilding)
                return;
            _rebuilding = true;
            try
            {
                // Groups are the root and its direct children only, sorted by name ignoring case.
                Groups = [.. _hierarchy.Root.Children.Prepend(_hierarchy.Root).OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase)];
                var converter = new EnumToNameConverter();
                _choices = [.. _candidates
                .Distinct()
                .Select(item =>
                {
                    // Resolves the group in this order: the first listed group owning the item's
                    // subgroup, then the group whose ID equals item.Group, then the root.
                    var group = Groups.FirstOrDefault(a => _hierarchy.SubgroupsFor(a).Any(e => e.Id == item.Subgroup))
                        ?? Groups.FirstOrDefault(a => a.Id == item.Group)
                        ?? _hierarchy.Root;
                    // The subgroup is looked up only inside the resolved group; when none matches,
                    // the "(No subgroup)" marker is used, which DisplayName, Context and Refresh
                    // all test for.
                    var subgroup = _hierarchy.SubgroupsFor(group).FirstOrDefault(e => e.Id == item.Subgroup);
                    return new ObjectPickerChoice(item, group, subgroup?.Name ?? "(No subgroup)",
                        item is LogicComponentModel component
                            ? (component.IsOperation ? "Operation" : component.PresentationType.ToString())
                            : converter.Convert(item.ResourceType, typeof(string), null, System.Globalization.CultureInfo.CurrentCulture)?.ToString() ?? item.ResourceType.ToString());
                })
                .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)];
                // One type for each distinct (ResourceType, TypeName) pair, so a resource type
                // appears more than once when its items have different type names.
                Types = [.. _choices.Select(c => new ObjectPickerType(c.Item.ResourceType, c.TypeName)).Distinct().OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase)];
                // Falls back to the root when the stored group is gone, and to the first type
                // (null when there are no choices) when the stored type is gone.
                if (!Groups.Any(a => a.Id == _state.GroupId))
                    _state.GroupId = _hierarchy.Root.Id;
                if (!Types.Contains(_state.Type))
                    _state.Type = Types.FirstOrDefault();
                if (_selectedObject is not null && !_choices.Any(c => c.Item == _selectedObject))
                {
                    _selectedObject = null;
                    Notify(nameof(SelectedObject));
                }
                // Runs before Refresh so the visible list is built from the aligned state.
                if (_alignOnRebuild)
                    AlignNavigation();
                Refresh();
                Notify(nameof(Groups));
                Notify(nameof(Types));
                Notify(nameof(CanChooseType));
            }
            finally
            {
                _rebuilding = false;
            }
        }
        /// <summary>
        /// Setting false is ignored; only the mode property set to true switches mode.
        /// </summary>
        public bool ByGroup
        {
            get => _state.Mode == ObjectPickerMode.Group;
            set
            {
                if (value)
                    SetMode(ObjectPickerMode.Group);
            }
        }
        public bool ByType
        {
            get => _state.Mode == ObjectPickerMode.Type;
            set
            {
                if (value)
                    SetMode(ObjectPickerMode.Type);
            }
        }
        public bool BySearch
        {
            get => _state.Mode == ObjectPickerMode.Search;
            set
            {
                if (value)
                    SetMode(ObjectPickerMode.Search);
            }
        }
        /// <summary>
        /// Aligning on a mode switch keeps the current selection findable under the new filter.
        /// </summary>
        private void SetMode(ObjectPickerMode mode)
        {
            if (_state.Mode == mode)
                return;
            _state.Mode = mode;
            AlignNavigation();
            Refresh();
        }
        public RoomOrganizationNodeModel SelectedGroup
        {
            get => Groups.FirstOrDefault(a => a.Id == _state.GroupId);
            set
            {
                // Ignores null, groups not in Groups and the unchanged group; Refresh(true) then
                // drops a selection outside the new group.
                if (value is null || !Groups.Contains(value) || _state.GroupId == value.Id)
                    return;
                _state.GroupId = value.Id;
                Refresh(true);
            }
        }
        public ObjectPickerType SelectedType
        {
            // Returns the instance held in Types, so a bound list receives its own item.
            get => Types.FirstOrDefault(t => t == _state.Type);
            set
            {
                if (value == null || !Types.Contains(value) || _state.Type == value)
                    return;
                _state.Type = value;
                Refresh(true);
            }
        }
        public string SearchText
        {
            get => _state.SearchText;
            set
            {
                if (_state.SearchText == value)
                    return;
                // Null is stored as "".
                _state.SearchText = value ?? "";
                Refresh(true);
            }
        }
        private ObjectModel _selectedObject;
        public ObjectModel SelectedObject
        {
            get => _selectedObject;
            set
            {
                if (_selectedObject == value)
                    return;
                _selectedObject = value;
                // Moves group, type and search to the new selection before refreshing, so it stays
                // visible.
                AlignNavigation();
                Refresh();
                Notify(nameof(SelectedObject));
            }
        }
        public ObjectPickerChoice SelectedChoice
        {
            // Null when the selected object is filtered out of the visible choices.
            get => Choices.FirstOrDefault(c => c.Item == SelectedObject);
            set
            {
                if (value != null && Choices.Contains(value))
                    SelectedObject = value.Item;
            }
        }
        private void AlignNavigation()
        {
            var choice = _choices.FirstOrDefault(c => c.Item == SelectedObject);
            if (choice is null)
                return;
            _state.GroupId = choice.Group.Id;
            _state.Type = new ObjectPickerType(choice.Item.ResourceType, choice.TypeName);
            // Search text is cleared only when it would hide the selection; "pump" is kept if the
            // choice's label contains it and dropped if it does not.
            if (!MatchesSearch(choice))
                _state.SearchText = "";
        }
        private bool MatchesSearch(ObjectPickerChoice choice)
        {
            // Every space-separated term must appear in the label, ignoring case; empty text has
            // no terms and matches everything.
            return _state.SearchText.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .All(term => choice.SearchLabel.Contains(term, StringComparison.OrdinalIgnoreCase));
        }
        private void Refresh(bool clearExcludedSelection = false)
        {
            _visibleChoices = [.. _choices.Where(c => _state.Mode switch
            {
                ObjectPickerMode.Group => c.Group.Id == _state.GroupId,
                ObjectPickerMode.Type => new ObjectPickerType(c.Item.ResourceType, c.TypeName) == _state.Type,
                _ => MatchesSearch(c)
            })
                .OrderBy(c => ByGroup && c.SubgroupName != "(No subgroup)" ? c.SubgroupName : "", StringComparer.OrdinalIgnoreCase)
                .ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                .Select(c => c with { SubgroupFirst = ByGroup })];
            // Only filter changes pass true; selection and mode changes realign instead of
            // clearing.
            if (clearExcludedSelection && SelectedObject is not null && !_visibleChoices.Any(c => c.Item == SelectedObject))
            {
                _selectedObject = null;
                Notify(nameof(SelectedObject));
            }
            // Raises every dependent property each time, whichever one actually changed.
            foreach (var name in new[] { nameof(ByGroup), nameof(ByType), nameof(BySearch), nameof(SelectedGroup), nameof(SelectedType), nameof(SearchText), nameof(Choices), nameof(SelectedChoice) })
                Notify(name);
        }
        private void Notify(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
