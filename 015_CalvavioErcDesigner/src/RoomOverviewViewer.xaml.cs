/*
 * Code-behind for a WPF control that lists a room's objects either in one flat grid or grouped by
 * subgroup, and shows a properties view for the chosen object. Whenever the DataContext or the
 * view mode changes, ResetModel disposes the old RoomHierarchyGridViewModel, builds a new one from
 * the RoomDirector, and listens to its PropertyChanged to refresh the properties view, the grid
 * selection and the button states. Grid Loaded handlers set up columns, sort order and drop
 * targets. The mouse handlers start drags of objects or subgroups carrying a PlacementDrag
 * payload, and the drop handlers check each move with the grid model before applying it. Edit
 * commands (new, delete, rename, reorder) are gated by CanEdit and forwarded to ObjectManagement,
 * the RoomOverviewViewModel or name and reorder dialogs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.EditorDialogs;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcDesigner.Services;
using Calvavio.ErcDesigner.UserControls.PropertiesViews;
using Calvavio.ErcDesigner.ViewModels;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;
using GridViewColumn = Telerik.Windows.Controls.GridViewColumn;

namespace Calvavio.ErcDesigner;

public partial class RoomOverviewViewer
{
    /// <summary>
    /// Defaults to grouped view (false); changing it rebuilds the grid model, because that model's
    /// constructor takes the view mode.
    /// </summary>
    public static readonly DependencyProperty IsFlatViewProperty = DependencyProperty.Register(
        nameof(IsFlatView),
        typeof(bool),
        typeof(RoomOverviewViewer),
        new PropertyMetadata(false, ViewModeChanged));

    public bool IsFlatView
    {
        get => (bool)GetValue(IsFlatViewProperty);
        set => SetValue(IsFlatViewProperty, value);
    }

    /// <summary>
    /// Dependency-property callbacks run only when the value actually changes, so setting the same
    /// mode again does not rebuild.
    /// </summary>
    private static void ViewModeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        ((RoomOverviewViewer)sender).ResetModel();
    }

    /// <summary>
    /// Set by ObjectGrid_Loaded when a grid loads in flat view; filter clearing, type suggestion
    /// and new-object selection read it.
    /// </summary>
    public static readonly DependencyProperty FlatGridProperty = DependencyProperty.Register(
        nameof(FlatGrid),
        typeof(RadGridView),
        typeof(RoomOverviewViewer));

    public RadGridView? FlatGrid
    {
        get => (RadGridView?)GetValue(FlatGridProperty);
        private set => SetValue(FlatGridProperty, value);
    }

    /// <summary>
    /// Holds one of the cached views chosen by UpdateProperties, or null when nothing fitting is
    /// selected.
    /// </summary>
    public static readonly DependencyProperty SelectedPropertiesViewProperty = DependencyProperty.Register(
        nameof(SelectedPropertiesView),
        typeof(FrameworkElement),
        typeof(RoomOverviewViewer));

    public FrameworkElement? SelectedPropertiesView
    {
        get => (FrameworkElement?)GetValue(SelectedPropertiesViewProperty);
        private set => SetValue(SelectedPropertiesViewProperty, value);
    }

    /// <summary>
    /// Recreated by ResetModel on every DataContext or view-mode change; null whenever the
    /// DataContext is not a RoomDirector.
    /// </summary>
    public static readonly DependencyProperty GridModelProperty = DependencyProperty.Register(
        nameof(GridModel),
        typeof(RoomHierarchyGridViewModel),
        typeof(RoomOverviewViewer));

    public RoomHierarchyGridViewModel? GridModel
    {
        get => (RoomHierarchyGridViewModel?)GetValue(GridModelProperty);
        private set => SetValue(GridModelProperty, value);
    }

    /// <summary>
    /// The grid whose row was last activated; selecting in a different grid clears this one, so
    /// only one grid shows a selection.
    /// </summary>
    private RadGridView? _activeObjectGrid;
    /// <summary>
    /// The grouped grid bound to GroupedRows, captured in ObjectGrid_Loaded; it stays null in flat
    /// view.
    /// </summary>
    private RadGridView? subgroupsGrid;
    /// <summary>
    /// Pointer position relative to this control at mouse down; a drag starts only after the
    /// pointer moves the system minimum distance away from it.
    /// </summary>
    private Point _dragStart;
    /// <summary>
    /// Pending drag candidates, armed on mouse down and cleared once a drag starts or the left
    /// button is seen released.
    /// </summary>
    private RoomHierarchyRow? _dragRow;
    private ObjectModel[]? _dragItems;
    private RoomOrganizationNodeModel? _dragSubgroup;

    /// <summary>
    /// One view instance per view type, reused across selections; cleared whenever the model is
    /// rebuilt.
    /// </summary>
    private readonly Dictionary<Type, FrameworkElement> _propertyViews = new();

    /// <summary>
    /// A new GUID in "N" format keeps this instance's radio-button group name apart from the one
    /// used by any other instance.
    /// </summary>
    public string GroupRadioGroup { get; } = "Groups-" + Guid.NewGuid().ToString("N");

    public RoomOverviewViewer()
    {
        InitializeComponent();

        DataContextChanged += ContextChanged;
        // The presentation counts as active only while the control is loaded and visible;
        // unloading always deactivates it.
        IsVisibleChanged += (_, _) => GridModel?.SetPresentationActive(IsVisible);
        Unloaded += (_, _) => GridModel?.SetPresentationActive(false);
        Loaded += (_, _) => GridModel?.SetPresentationActive(IsVisible);
    }

    private void ContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        ResetModel();
    }

    private void ResetModel()
    {
        // Nothing is built until the named element objectContent exists.
        if (objectContent == null) return;

        if (GridModel != null)
        {
            // Unsubscribing before Dispose stops the discarded model from calling GridChanged
            // again.
            GridModel.PropertyChanged -= GridChanged;
            GridModel.Dispose();
        }

        // Cached views and grid references belong to the previous model and its grids, so they are
        // dropped along with it.
        _propertyViews.Clear();
        _activeObjectGrid = null;
        subgroupsGrid = null;
        SelectedPropertiesView = null;

        GridModel = Director == null ? null : new RoomHierarchyGridViewModel(Director, IsFlatView);
        // Before Loaded, activation is left to the Loaded handler.
        if (IsLoaded) GridModel?.SetPresentationActive(IsVisible);
        // Only objectContent binds to the grid model; the rest of the control keeps the
        // RoomDirector as its DataContext.
        objectContent.DataContext = GridModel;
        if (GridModel != null)
        {
            GridModel.PropertyChanged += GridChanged;
        }

        UpdateButtons();
    }

    private void GridChanged(object? sender, PropertyChangedEventArgs e)
    {
        // When CanEdit changes while no room is open, the cached views (most bound to the
        // director) are dropped.
        if (e.PropertyName == nameof(RoomHierarchyGridViewModel.CanEdit) &&
            Director?.CurrentRoom == null)
        {
            _propertyViews.Clear();
            SelectedPropertiesView = null;
        }

        if (e.PropertyName == nameof(RoomHierarchyGridViewModel.PropertiesRow))
        {
            UpdateProperties();
        }

        // In grouped view, the grid selection follows on a later dispatcher pass; by then the
        // selection may have moved on or the row may be gone, which the check inside the callback
        // guards against.
        if (e.PropertyName == nameof(RoomHierarchyGridViewModel.SelectedRow) && !IsFlatView)
        {
            var row = GridModel!.SelectedRow;
            if (row != null)
            {
                Dispatcher.InvokeAsync(() =>
                {
                    if (GridModel?.SelectedRow == row && GridModel.Rows.Contains(row) && subgroupsGrid != null)
                        SelectCreatedRow(subgroupsGrid, row);
                });
            }
        }

        UpdateButtons();
    }

    /// <summary>
    /// Picks a properties view from the runtime type of the selected item; in the switch, the first
    /// matching arm wins.
    /// </summary>
    private void UpdateProperties()
    {
        var item = GridModel?.PropertiesRow?.Item;
        if (item == null)
        {
            SelectedPropertiesView = null;
            return;
        }

        Type? viewType = item switch
        {
            InputModel => typeof(InputPropertiesView),
            OutputModel => typeof(OutputPropertiesView),
            LightModel => typeof(LightPropertiesView),
            ControlObjectModel => typeof(ControlObjectPropertiesView),
            RfidModel => typeof(RfidPropertiesView),
            SensorModel => typeof(SensorPropertiesView),
            TextInputModel => typeof(TextInputPropertiesView),
            ExternalObjectModel => typeof(ExternalObjectPropertiesView),
            InternalObjectModel => typeof(InternalObjectPropertiesView),
            LogicComponentModel => typeof(LogicOverviewPropertiesView),
            _ => null
        };

        if (viewType == null)
        {
            SelectedPropertiesView = null;
            return;
        }

        // Views are created once per type through their parameterless constructor; logic-component
        // views bind to the item, all others to the director.
        if (!_propertyViews.TryGetValue(viewType, out var view))
        {
            view = (FrameworkElement)Activator.CreateInstance(viewType)!;
            view.DataContext = item is LogicComponentModel ? item : Director;
            _propertyViews[viewType] = view;
        }

        // A reused logic view must be pointed at the newly selected item, whereas director-bound
        // views need no change.
        if (item is LogicComponentModel) view.DataContext = item;
        SelectedPropertiesView = view;
    }

    public RadGridView? GroupedGrid => subgroupsGrid;

    /// <summary>
    /// Clears the selection in the previously active grid if it differs. In grouped view it also
    /// selects the subgroup holding the row (null if none), then sets SelectedRow, which reaches
    /// GridChanged.
    /// </summary>
    private void ActivateRow(RadGridView grid, RoomHierarchyRow row)
    {
        if (_activeObjectGrid != null && _activeObjectGrid != grid) _activeObjectGrid.SelectedItem = null;
        _activeObjectGrid = grid;
        if (!IsFlatView)
            GridModel!.SelectedSubgroup = GridModel.Subgroups.FirstOrDefault(g => g.Rows.Contains(row));
        GridModel!.SelectedRow = row;
    }

    /// <summary>
    /// Assigns the model's current selected row back to itself; does nothing when no row is
    /// selected.
    /// </summary>
    internal void RestoreSelection()
    {
        if (GridModel?.SelectedRow is { } row)
            GridModel.SelectedRow = row;
    }

    /// <summary>
    /// Runs for every object grid that loads. The GroupName and SubgroupName columns are visible
    /// only in flat view, and only the grouped grid bound to GroupedRows keeps its hierarchy child
    /// template.
    /// </summary>
    private void ObjectGrid_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not RadGridView grid) return;
        grid.Columns["GroupName"].IsVisible = IsFlatView;
        grid.Columns["SubgroupName"].IsVisible = IsFlatView;
        if (IsFlatView) FlatGrid = grid;
        if (IsFlatView || grid.ItemsSource != GridModel?.GroupedRows)
            grid.HierarchyChildTemplate = null;
        // Comparing with subgroupsGrid keeps a second Loaded of the same grid from adding the
        // SortRank sort and drop handlers twice.
        if (!IsFlatView && grid.ItemsSource == GridModel?.GroupedRows && subgroupsGrid != grid)
        {
            subgroupsGrid = grid;
            BindGroupedColumnVisibility(grid);
            // SortRank goes first, so rank order takes priority over any column sort added later.
            grid.SortDescriptors.Insert(0,
                new SortDescriptor { Member = nameof(RoomHierarchyRow.SortRank), SortDirection = System.ComponentModel.ListSortDirection.Ascending });
            grid.AllowDrop = true;
            grid.PreviewDragEnter += Placement_DragOver;
            grid.PreviewDragOver += Placement_DragOver;
            grid.PreviewDrop += Placement_Drop;
        }

        // Tag marks grids whose sort handler is already attached, so each grid gets the handler
        // once however often it loads.
        if (grid.Tag is not true)
        {
            grid.Tag = true;
            // pending merges a burst of sort changes into one deferred fix-up. The fix-up's own
            // edits raise CollectionChanged again, but pending is still true then, so they are
            // ignored.
            var pending = false;
            grid.SortDescriptors.CollectionChanged += (_, _) =>
            {
                if (pending) return;
                pending = true;
                grid.Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        // Collects every sort on DisplayName, whether stated by member name or by
                        // a column bound to that path.
                        var oldSorts = grid.SortDescriptors.Where(sort => sort switch
                        {
                            SortDescriptor descriptor => descriptor.Member == "DisplayName",
                            ColumnSortDescriptor descriptor => descriptor.Column is GridViewDataColumn c &&
                                                              c.DataMemberBinding?.Path?.Path == "DisplayName",
                            _ => false
                        }).ToList();
                        var rank = grid.SortDescriptors.OfType<SortDescriptor>()
                            .FirstOrDefault(sort => sort.Member == nameof(RoomHierarchyRow.SortRank));
                        // Always true for grids other than the grouped grid; for the grouped grid
                        // it requires the SortRank sort to be first.
                        var groupedSortFirst = grid != subgroupsGrid ||
                                               rank != null &&
                                               grid.SortDescriptors.First() == rank;
                        // Already in the wanted shape, with one DisplayName sort last and rank
                        // first where needed, so nothing changes and no further event is raised.
                        if (oldSorts.Count == 1 && grid.SortDescriptors.Last() == oldSorts[0] &&
                            groupedSortFirst) return;
                        // Keeps the user's existing DisplayName sort and its direction, else adds
                        // an ascending one. Example: grouped grid holding [Name desc] with no
                        // rank: oldSorts has one entry, rank is null, groupedSortFirst is false,
                        // and the result is [SortRank asc, Name desc].
                        ISortDescriptor displaySort = oldSorts.FirstOrDefault() ?? new SortDescriptor
                        {
                            Member = "DisplayName",
                            SortDirection = System.ComponentModel.ListSortDirection.Ascending
                        };
                        // DisplayName always ends up as the final tie-breaker after any other
                        // sorts.
                        foreach (var oldSort in oldSorts) grid.SortDescriptors.Remove(oldSort);
                        grid.SortDescriptors.Add(displaySort);
                        if (grid == subgroupsGrid && !groupedSortFirst)
                        {
                            if (rank != null) grid.SortDescriptors.Remove(rank);
                            grid.SortDescriptors.Insert(0,
                                new SortDescriptor { Member = nameof(RoomHierarchyRow.SortRank), SortDirection = System.ComponentModel.ListSortDirection.Ascending });
                        }
                    }
                    finally
                    {
                        // Reset in finally so later sort changes are still handled if the fix-up
                        // throws.
                        pending = false;
                    }
                });
            };
        }
    }

    /// <summary>
    /// Skips the first two columns and the group/subgroup name columns; every other column becomes
    /// visible only while HasUngroupedObjects is true.
    /// </summary>
    private void BindGroupedColumnVisibility(RadGridView grid)
    {
        foreach (var column in grid.Columns.Cast<GridViewColumn>()
                     .Skip(2)
                     .Where(c => c.UniqueName is not ("GroupName" or "SubgroupName")))
        {
            // A column that already has a visibility binding keeps it, combined with the new
            // condition through the AllTrueConverter resource.
            var current = BindingOperations.GetBindingBase(column, GridViewColumn.IsVisibleProperty);
            if (current == null)
            {
                BindingOperations.SetBinding(column, GridViewColumn.IsVisibleProperty,
                    new Binding(nameof(RoomHierarchyGridViewModel.HasUngroupedObjects)) { Source = GridModel });
                continue;
            }

            var combined = new MultiBinding
            {
                Converter = (IMultiValueConverter)FindResource("AllTrueConverter")
            };
            combined.Bindings.Add(new Binding(nameof(RoomHierarchyGridViewModel.HasUngroupedObjects))
                { Source = GridModel });
            combined.Bindings.Add(current);
            BindingOperations.SetBinding(column, GridViewColumn.IsVisibleProperty, combined);
        }
    }

    private void ClearFilters_Click(object sender, RoutedEventArgs e)
    {
        ClearFlatFilters();
    }

    /// <summary>
    /// Notifications are suspended so the grid reapplies filtering once rather than once per
    /// cleared column; the search text is cleared even when no flat grid exists.
    /// </summary>
    internal void ClearFlatFilters()
    {
        var grid = FlatGrid;
        if (grid != null)
        {
            grid.FilterDescriptors.SuspendNotifications();
            try
            {
                foreach (var column in grid.Columns) column.ClearFilters();
                grid.FilterDescriptors.Clear();
            }
            finally
            {
                grid.FilterDescriptors.ResumeNotifications();
            }
        }

        if (GridModel != null) GridModel.SearchText = "";
    }

    private void Objects_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // On the grouped grid, the same press may also arm a subgroup-header drag.
        if (sender == subgroupsGrid) Subgroups_MouseDown(sender, e);
        _dragRow = null;
        _dragItems = null;
        if (e.OriginalSource is not DependencyObject source)
        {
            return;
        }

        var fromInteractiveControl = false;
        // Walks up from the clicked element to its row, noting whether the path passed through a
        // button, text box or combo box.
        while (source != null && source is not GridViewRow)
        {
            fromInteractiveControl |= source is ButtonBase or TextBoxBase or RadComboBox;
            source = ParentOf(source);
        }

        if (sender is RadGridView grid && source is GridViewRow rowContainer &&
            rowContainer.Item is RoomHierarchyRow row)
        {
            ActivateRow(grid, row);
            // A press on an interactive control still selects the row but never arms a drag.
            if (!fromInteractiveControl && CanEdit)
            {
                _dragRow = row;
                _dragStart = e.GetPosition(this);
                // When the pressed row is part of a multi-selection, the drag carries the
                // selection as it stood at the press.
                if (grid.SelectedItems.Contains(row))
                    _dragItems = grid.SelectedItems.OfType<RoomHierarchyRow>().Select(r => r.Item).Distinct()
                        .ToArray();
            }
        }
    }

    /// <summary>
    /// The payload is keyed by its own type; Owner lets a drop target reject drags that came from a
    /// different grid model.
    /// </summary>
    internal IDataObject CreatePlacementDragData(ObjectModel[] items) =>
        new DataObject(typeof(PlacementDrag), new PlacementDrag(GridModel!, items));

    internal IDataObject CreateSubgroupDragData(RoomOrganizationNodeModel element) =>
        new DataObject(typeof(PlacementDrag), new PlacementDrag(GridModel!, [], element));

    /// <summary>
    /// Arms a subgroup drag only for header rows whose Node is set; pressing any interactive
    /// control inside the row aborts it.
    /// </summary>
    private void Subgroups_MouseDown(object sender, MouseButtonEventArgs e)
    {
        _dragSubgroup = null;
        if (!CanEdit || e.OriginalSource is not DependencyObject source)
        {
            return;
        }

        while (source != null && source is not GridViewRow)
        {
            if (source is ButtonBase or TextBoxBase or RadComboBox) return;
            source = ParentOf(source);
        }

        if (source is GridViewRow { Item: RoomSubgroup { Node: not null } subgroup })
        {
            _dragSubgroup = subgroup.Node;
            _dragStart = e.GetPosition(this);
        }
    }

    private void Subgroups_MouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            _dragSubgroup = null;
            return;
        }

        if (_dragSubgroup == null) return;
        var delta = e.GetPosition(this) - _dragStart;
        // The drag starts once either axis reaches its system minimum; with minimums of 4, a move
        // of (3, 5) starts it, while (3, 3) does not.
        if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        var subgroup = _dragSubgroup;
        // Cleared before DoDragDrop, which blocks until the drop ends, so mouse moves during the
        // drag cannot start a second drag.
        _dragSubgroup = null;
        e.Handled = true;
        DragDrop.DoDragDrop(subgroupsGrid!, CreateSubgroupDragData(subgroup), DragDropEffects.Move);
    }

    /// <summary>
    /// Uses the visual parent for Visual elements and the logical parent otherwise, so walks can
    /// start from content elements that are not Visuals.
    /// </summary>
    private static DependencyObject? ParentOf(DependencyObject source) =>
        source is Visual ? VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source);

    private void Objects_MouseMove(object sender, MouseEventArgs e)
    {
        // Flat view never starts drags; a pending subgroup drag takes priority over a row drag.
        if (IsFlatView) return;
        if (_dragSubgroup != null)
        {
            Subgroups_MouseMove(sender, e);
            return;
        }

        if (e.LeftButton != MouseButtonState.Pressed)
        {
            _dragRow = null;
            return;
        }

        if (_dragRow == null || sender is not RadGridView grid || GridModel == null) return;
        var delta = e.GetPosition(this) - _dragStart;
        if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        var row = _dragRow;
        _dragRow = null;
        // Uses the snapshot from mouse down if one exists, else the current selection when it
        // includes the row, else just that row's item.
        var items = _dragItems ??
                    (grid.SelectedItems.Contains(row) ? grid.SelectedItems.OfType<RoomHierarchyRow>().Select(r => r.Item).Distinct().ToArray() : [row.Item]);
        _dragItems = null;
        // No drag starts unless the model accepts moving these items within the current group with
        // no target subgroup.
        if (!GridModel.CanMoveItems(items, GridModel.SelectedGroup, null)) return;
        e.Handled = true;
        DragDrop.DoDragDrop(grid, CreatePlacementDragData(items), DragDropEffects.Move);
    }

    /// <summary>
    /// Reads the payload and rejects drags owned by another model. A radio-button target supplies
    /// the group directly; a grid target uses the selected group plus the subgroup under the
    /// pointer. Subgroup drags are accepted only on radio buttons.
    /// </summary>
    private bool TryPlacement(object sender, DragEventArgs e, out PlacementDrag? drag,
        out RoomOrganizationNodeModel? area, out RoomOrganizationNodeModel? element)
    {
        drag = e.Data.GetDataPresent(typeof(PlacementDrag)) ? e.Data.GetData(typeof(PlacementDrag)) as PlacementDrag : null;
        area = null;
        element = null;
        if (drag == null || drag.Owner != GridModel) return false;
        if (sender is RadRadioButton button && button.DataContext is RoomOrganizationNodeModel node)
        {
            area = node;
        }
        else
        {
            var source = e.OriginalSource as DependencyObject;
            while (source != null && source is not GridViewRow) source = ParentOf(source);
            area = GridModel.SelectedGroup;
            // A header row gives its node directly; an object row gives the node of the subgroup
            // whose Id matches the row's Subgroup, or null if none matches.
            if (source is GridViewRow { Item: RoomSubgroup subgroup }) element = subgroup.Node;
            else if (source is GridViewRow { Item: RoomHierarchyRow row })
                element = GridModel.Subgroups.FirstOrDefault(group => group.Node?.Id == row.Subgroup)?.Node;
            else if (sender != subgroupsGrid) return false;
        }

        return drag.Subgroup == null
            ? GridModel.CanMoveItems(drag.Items, area, element)
            : sender is RadRadioButton && GridModel.CanMoveSubgroup(drag.Subgroup, area);
    }

    private void Placement_DragOver(object sender, DragEventArgs e)
    {
        // Also wired to PreviewDragEnter; marked handled so the grid does not replace the effect
        // shown.
        e.Effects = TryPlacement(sender, e, out _, out _, out _) ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    private void Placement_Drop(object sender, DragEventArgs e)
    {
        // The target is checked again at drop time; the effect is None if the check fails or the
        // model's move returns false.
        e.Effects = TryPlacement(sender, e, out var drag, out var area, out var element) &&
                    (drag!.Subgroup != null
                        ? GridModel!.MoveSubgroup(drag.Subgroup, area!)
                        : GridModel!.MoveItems(drag.Items, area!, element))
            ? DragDropEffects.Move
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void Objects_SelectionChanged(object sender, SelectionChangeEventArgs e)
    {
        // Selection changes raised while the model refreshes its rows are swallowed, so they
        // cannot overwrite the model's selection.
        if (GridModel?.IsRefreshing == true)
        {
            e.Handled = true;
            return;
        }

        if (sender is RadGridView grid && grid.SelectedItem is RoomHierarchyRow row)
        {
            ActivateRow(grid, row);
        }
        else if (sender is RadGridView groupGrid && groupGrid.SelectedItem is RoomSubgroup sub)
        {
            if (_activeObjectGrid != null && _activeObjectGrid != groupGrid) _activeObjectGrid.SelectedItem = null;
            _activeObjectGrid = groupGrid;
            GridModel!.SelectedSubgroup = sub;
            GridModel.SelectedRow = null;
        }
        else if (IsFlatView && GridModel != null)
        {
            GridModel.SelectedRow = null;
        }

        // Marked handled in every branch.
        e.Handled = true;
    }

    private void CollapseAll_Click(object sender, RoutedEventArgs e)
    {
        SetSubgroupsExpanded(false);
    }

    private void ExpandAll_Click(object sender, RoutedEventArgs e)
    {
        SetSubgroupsExpanded(true);
    }

    private void SetSubgroupsExpanded(bool expanded)
    {
        if (GridModel == null) return;
        foreach (var subgroup in GridModel.Subgroups) subgroup.IsExpanded = expanded;
    }

    private void SubgroupExpansion_Changed(object sender, RoutedEventArgs e)
    {
        // Keeps the subgroup's IsExpanded in step with its toggle button.
        if (sender is RadToggleButton { DataContext: RoomSubgroup subgroup } toggle)
            subgroup.IsExpanded = toggle.IsChecked == true;
    }

    private void UpdateButtons()
    {
        deleteObjectButton.IsEnabled =
            Director != null &&
            ObjectManagement.CanDelete(Director, GridModel?.SelectedRow?.Item);
        deleteFlatObjectButton.IsEnabled = deleteObjectButton.IsEnabled;
        renameGroupButton.IsEnabled = GridModel?.SelectedGroup?.Kind == RoomOrganizationNodeKind.Group;
        deleteGroupButton.IsEnabled = renameGroupButton.IsEnabled;
        // Model is read only after CanEdit has succeeded, because && stops at the first false
        // operand.
        reorderGroupsButton.IsEnabled = CanEdit && Model!.Root.Children.Count > 1;
        renameButton.IsEnabled = GridModel?.SelectedSubgroup?.Node != null;
    }

    private void RenameGroup_Click(object sender, RoutedEventArgs e)
    {
        groupMenuButton.IsOpen = false;
        if (GridModel?.SelectedGroup?.Kind != RoomOrganizationNodeKind.Group) return;

        // RenameSelected acts on the overview model's SelectedItem, so the group is selected there
        // first.
        Model!.SelectedItem = GridModel.SelectedGroup;
        EditName("Rename Group", GridModel.SelectedGroup.Name, name => Model.RenameSelected(name));
    }

    private void ReorderGroups_Click(object sender, RoutedEventArgs e)
    {
        groupMenuButton.IsOpen = false;
        if (!CanEdit) return;
        var model = Model!;
        var room = Director!.CurrentRoom!;
        var dialog = new ReorderGroupsDialog(model.Root.Children, groups =>
        {
            // Checked again when the dialog commits, since editing rights, the room or the model
            // may have changed while it was open; in that case it throws instead of reordering.
            if (!CanEdit || Director.CurrentRoom != room || Model != model)
                throw new InvalidOperationException("This project cannot be edited right now.");
            // The tracker's deferral is held until the end of this callback, so it covers the
            // whole reorder.
            using var _ = Director.OrganizationTracker.DeferRefresh();
            model.ReorderGroups(groups);
        })
        {
            // Falls back to the application's main window when this control is not inside a
            // window.
            Owner = Window.GetWindow(this) ?? Application.Current?.MainWindow
        };
        dialog.ShowDialog();
    }

    private void DeleteSubgroup_Click(object sender, RoutedEventArgs e)
    {
        if (CanEdit) ShowDeleteError(GridModel?.DeleteSelectedSubgroup());
    }

    private void DeleteGroup_Click(object sender, RoutedEventArgs e)
    {
        groupMenuButton.IsOpen = false;
        if (CanEdit) ShowDeleteError(GridModel?.DeleteSelectedGroup());
    }

    private static void ShowDeleteError(string? message)
    {
        // A null message means the delete succeeded, so nothing is shown.
        if (message != null) RadMessageBox.Show(message);
    }

    private RoomDirector? Director => DataContext as RoomDirector;
    private RoomOverviewViewModel? Model => Director?.RoomOverviewViewModel;

    /// <summary>
    /// Editing needs an open room and both edit flags set on the director.
    /// </summary>
    private bool CanEdit =>
        Director?.CurrentRoom != null && Director.ResourceEditEnabled && Director.ProjectContentEditingEnabled;

    private void NewObject_Click(object sender, RoutedEventArgs e)
    {
        if (!CanEdit) return;
        // In flat view, group and subgroup come from the selected row, with the root as the
        // fallback group; in grouped view they are the current group and subgroup node.
        var placement = IsFlatView ? GridModel!.SelectedRow : null;
        var group = !IsFlatView
            ? GridModel!.SelectedGroup
            : Model!.Root.Children.FirstOrDefault(g => g.Id == placement?.Group) ?? Model.Root;
        var subgroup = IsFlatView
            ? Model!.SubgroupsFor(group).FirstOrDefault(s => s.Id == placement?.Subgroup)
            : GridModel!.SelectedSubgroup?.Node;
        var created = ObjectManagement.ShowNew(this, null, group, subgroup, null, false, SuggestedNewType());
        if (created == null) return;

        if (IsFlatView)
        {
            // Flat view: refresh, find the new row, clear filters if they hide it, then select it
            // in the grid on a later dispatcher pass.
            GridModel!.Refresh();
            var createdRow = GridModel.Rows.FirstOrDefault(r => r.Item == created);
            if (createdRow == null) return;
            if (FlatGrid?.Items.Contains(createdRow) != true) ClearFlatFilters();
            GridModel.SelectedRow = createdRow;
            Dispatcher.InvokeAsync(() => SelectCreatedRow(flatObjectsHost, createdRow));
            return;
        }

        // Grouped view: switch to the new object's group (root if none matches), refresh, expand
        // and select its subgroup, and scroll to the header when the subgroup has a node, else to
        // the row.
        GridModel!.SelectedGroup = Model!.Root.Children.FirstOrDefault(a => a.Id == created.Group) ??
                                   Model.Root;
        GridModel.Refresh();
        var createdSubgroup = GridModel.Subgroups.FirstOrDefault(g => g.Rows.Any(r => r.Item == created));
        if (createdSubgroup == null) return;
        createdSubgroup.IsExpanded = true;
        GridModel.SelectedSubgroup = createdSubgroup;
        GridModel.SelectedRow = createdSubgroup.Rows.First(r => r.Item == created);
        var row = GridModel.SelectedRow;
        subgroupsGrid!.ScrollIntoView(createdSubgroup.Node != null ? createdSubgroup : row);
        Dispatcher.InvokeAsync(() => SelectCreatedRow(subgroupsGrid, row));
    }

    internal ResourceType? SuggestedNewType()
    {
        if (!IsFlatView || FlatGrid == null) return null;
        var types = FlatGrid.Items.OfType<RoomHierarchyRow>().Where(r => r.Item is not LogicComponentModel)
            .Select(r => r.Item.ResourceType).Distinct().Take(2).ToArray();
        return types.Length == 1 ? types[0] : null;
    }

    /// <summary>
    /// Searches the visual tree under parent; every grid found that contains the row is selected
    /// and scrolled, and the search does not descend into a matched grid.
    /// </summary>
    private void SelectCreatedRow(DependencyObject parent, RoomHierarchyRow row)
    {
        if (row == null) return;
        if (parent is RadGridView grid && grid.Items.Contains(row))
        {
            grid.SelectedItem = row;
            grid.ScrollIntoView(row);
            return;
        }

        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            SelectCreatedRow(VisualTreeHelper.GetChild(parent, i), row);
    }

    private void DeleteObject_Click(object sender, RoutedEventArgs e)
    {
        if (Director != null) ObjectManagement.Delete(Director, GridModel?.SelectedRow?.Item);
    }

    private void AddGroup_Click(object sender, RoutedEventArgs e)
    {
        EditName("New Group", "", name => Model!.AddGroup(name));
    }

    private void AddSubgroup_Click(object sender, RoutedEventArgs e)
    {
        if (Model?.CanAddSubgroup == true) EditName("New Subgroup", "", name => Model.AddSubgroup(name));
    }

    private void Rename_Click(object sender, RoutedEventArgs e)
    {
        if (Model?.CanRename == true)
            EditName($"Rename {Model.SelectedItem!.Kind}", Model.SelectedItem.Name, name => Model.RenameSelected(name));
    }

    private void EditName(string title, string initialName, System.Action<string> edit)
    {
        // CanEdit is checked here and again when the dialog commits; if it fails at commit, the
        // callback throws instead of applying the edit.
        if (!CanEdit) return;
        var dialog = new RoomOrganizationNameDialog(title, initialName, name =>
        {
            if (!CanEdit) throw new InvalidOperationException("This project cannot be edited right now.");
            edit(name);
        })
        {
            Owner = Window.GetWindow(this) ?? Application.Current?.MainWindow
        };
        dialog.ShowDialog();
    }

    /// <summary>
    /// Subgroup is set only for subgroup drags, whose Items array is empty.
    /// </summary>
    private sealed record PlacementDrag(RoomHierarchyGridViewModel Owner, ObjectModel[] Items,
        RoomOrganizationNodeModel? Subgroup = null);
}
