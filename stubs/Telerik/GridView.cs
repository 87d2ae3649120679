// Stands in for Telerik UI for WPF: RadGridView, its columns, rows and cells, on a WPF ListView with a GridView.
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;
using WpfGridView = System.Windows.Controls.GridView;
using WpfGridViewColumn = System.Windows.Controls.GridViewColumn;

namespace Telerik.Windows.Controls
{
    /// <summary>Base of the data grid: a list view.</summary>
    public class DataControl : ListView { }

    /// <summary>
    /// A list view showing its Columns through a WPF GridView. Clicking a header sorts by that column
    /// (through SortDescriptors); DataLoaded follows each change of the items. A grid that declares no
    /// Columns generates one per public property of its item type while AutoGenerateColumns is on (the
    /// default); such a cell is an editor where the property can be set from text (a check box for a bool,
    /// a combo box for an enum) and the grid is not IsReadOnly.
    /// </summary>
    [System.Windows.Markup.ContentProperty(nameof(Columns))]
    public class RadGridView : DataControl
    {
        public static new readonly RoutedEvent SelectionChangedEvent = EventManager.RegisterRoutedEvent(
            "SelectionChanged", RoutingStrategy.Bubble, typeof(EventHandler<SelectionChangeEventArgs>), typeof(RadGridView));

        public static readonly DependencyProperty GroupBehaviorProperty = DependencyProperty.Register(
            nameof(GroupBehavior), typeof(object), typeof(RadGridView));

        public static readonly DependencyProperty GroupHeaderTemplateProperty = DependencyProperty.Register(
            nameof(GroupHeaderTemplate), typeof(DataTemplate), typeof(RadGridView),
            new PropertyMetadata(null, (d, e) => ((RadGridView)d).ApplyGroupStyle()));

        /// <summary>
        /// This template is only stored: rows here never expand to show a child template, unlike
        /// rows in Telerik's hierarchical grid.
        /// </summary>
        public static readonly DependencyProperty HierarchyChildTemplateProperty = DependencyProperty.Register(
            nameof(HierarchyChildTemplate), typeof(DataTemplate), typeof(RadGridView));

        public static readonly DependencyProperty IsGroupExpandedProperty = DependencyProperty.Register(
            nameof(IsGroupExpanded), typeof(bool), typeof(RadGridView), new PropertyMetadata(true));

        private bool _dataLoadedQueued;
        private bool _autoGenerateColumns = true;
        private Type _generatedType;
        private List<GridViewColumn> _generatedColumns = [];

        public RadGridView()
        {
            View = new WpfGridView();
            Columns.CollectionChanged += (_, e) =>
            {
                foreach (GridViewColumn column in e.NewItems ?? Array.Empty<GridViewColumn>())
                    column.Owner = this;
                RebuildColumns();
            };
            SortDescriptors.CollectionChanged += (_, _) => ApplySort();
            AddHandler(GridViewColumnHeader.ClickEvent, new RoutedEventHandler(OnHeaderClick));
        }

        public GridViewColumnCollection Columns { get; } = new GridViewColumnCollection();

        public SortDescriptorCollection SortDescriptors { get; } = new SortDescriptorCollection();

        /// <summary>
        /// These filter descriptors are held but never applied to the items here, so no row is
        /// filtered out, unlike in Telerik.
        /// </summary>
        public FilterDescriptorCollection FilterDescriptors { get; } = new FilterDescriptorCollection();

        /// <summary>
        /// Each read wraps the list's items in a new DataItemCollection. Here that collection has
        /// no Add or Remove, unlike Telerik's.
        /// </summary>
        public new DataItemCollection Items => new DataItemCollection(base.Items);

        public object CurrentItem
        {
            get => base.Items.CurrentItem;
            set => base.Items.MoveCurrentTo(value);
        }

        public object GroupBehavior
        {
            get => GetValue(GroupBehaviorProperty);
            set => SetValue(GroupBehaviorProperty, value);
        }

        public DataTemplate GroupHeaderTemplate
        {
            get => (DataTemplate)GetValue(GroupHeaderTemplateProperty);
            set => SetValue(GroupHeaderTemplateProperty, value);
        }

        public DataTemplate HierarchyChildTemplate
        {
            get => (DataTemplate)GetValue(HierarchyChildTemplateProperty);
            set => SetValue(HierarchyChildTemplateProperty, value);
        }

        public bool IsGroupExpanded
        {
            get => (bool)GetValue(IsGroupExpandedProperty);
            set => SetValue(IsGroupExpandedProperty, value);
        }

        public bool AutoGenerateColumns
        {
            get => _autoGenerateColumns;
            set { _autoGenerateColumns = value; RebuildColumns(); }
        }

        /// <summary>
        /// ShowGroupPanel and ShowGroupFooters are only stored. Unlike Telerik, this stub draws no
        /// group panel or group footers.
        /// </summary>
        public bool ShowGroupPanel { get; set; }
        public bool ShowGroupFooters { get; set; }
        /// <summary>
        /// This flag is read only when columns are generated, so setting it later leaves existing
        /// generated editors in place. Declared columns go by their own IsReadOnly. In Telerik it
        /// blocks editing at any time.
        /// </summary>
        public bool IsReadOnly { get; set; }
        /// <summary>
        /// IsFilteringAllowed, IsFilterVisible, IsBusy and CanUserFreezeColumns are only stored.
        /// Unlike Telerik, no filter row, busy indicator or frozen columns appear.
        /// </summary>
        public bool IsFilteringAllowed { get; set; }
        public bool IsFilterVisible { get; set; }
        public bool IsBusy { get; set; }
        public bool CanUserFreezeColumns { get; set; }
        public bool CanUserReorderColumns { get; set; } = true;
        public bool CanUserResizeColumns { get; set; } = true;
        public bool CanUserSortColumns { get; set; } = true;
        /// <summary>
        /// The settings from here to SelectionUnit are only stored and change nothing in this stub.
        /// </summary>
        public bool SelectIndexOnFocusedRowLost { get; set; }
        public bool AutoSelectCellOnFocused { get; set; }
        public GridViewClipboardCopyMode ClipboardCopyMode { get; set; }
        public ScrollUpdateMode ScrollMode { get; set; }
        public GridViewSelectionUnit SelectionUnit { get; set; }

        public new event EventHandler<SelectionChangeEventArgs> SelectionChanged
        {
            add => AddHandler(SelectionChangedEvent, value);
            remove => RemoveHandler(SelectionChangedEvent, value);
        }

        /// <summary>Raised once the items have been (re)loaded.</summary>
        public event EventHandler<EventArgs> DataLoaded;

        /// <summary>Raised before and after a header click sorts the grid.</summary>
        public event EventHandler Sorting;
        /// <summary>
        /// Sorting and Sorted are plain events raised with EventArgs.Empty. Telerik's versions pass
        /// args naming the column, and Telerik's Sorting can cancel the sort; here handlers cannot
        /// stop it.
        /// </summary>
        public event EventHandler Sorted;

        public void ScrollIntoViewAsync(object item, Action<FrameworkElement> scrollFinishedCallback)
        {
            ScrollIntoView(item);
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                scrollFinishedCallback?.Invoke(ItemContainerGenerator.ContainerFromItem(item) as FrameworkElement)));
        }

        /// <summary>Holds back re-sorting until the returned object is disposed.</summary>
        public IDisposable DeferRefresh() => base.Items.DeferRefresh();

        protected override DependencyObject GetContainerForItemOverride() => new GridViewRow();

        protected override bool IsItemItsOwnContainerOverride(object item) => item is GridViewRow;

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            RaiseEvent(new SelectionChangeEventArgs(SelectionChangedEvent, this, e.RemovedItems, e.AddedItems));
        }

        protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            base.OnItemsSourceChanged(oldValue, newValue);
            GenerateColumns();
            ApplySort();
            QueueDataLoaded();
        }

        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            if (_generatedType == null)
                GenerateColumns();
            QueueDataLoaded();
        }

        private void QueueDataLoaded()
        {
            if (_dataLoadedQueued)
                return;
            _dataLoadedQueued = true;
            Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new Action(() =>
            {
                _dataLoadedQueued = false;
                DataLoaded?.Invoke(this, EventArgs.Empty);
            }));
        }

        private IEnumerable<GridViewColumn> ShownColumns =>
            (Columns.Count == 0 && AutoGenerateColumns ? _generatedColumns : (IEnumerable<GridViewColumn>)Columns).Where(c => c.IsVisible);

        /// <summary>The item type is the source's element type, or else the first item's type.</summary>
        private void GenerateColumns()
        {
            if (Columns.Count > 0 || !AutoGenerateColumns)
                return;
            var source = ItemsSource is ICollectionView view ? view.SourceCollection : ItemsSource;
            var type = source?.GetType().GetInterfaces()
                .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                ?.GetGenericArguments()[0];
            if (type == null || type == typeof(object))
                type = base.Items.Count > 0 ? base.Items[0]?.GetType() : null;
            if (type == _generatedType)
                return;
            _generatedType = type;
            _generatedColumns = type == null ? [] : type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.GetMethod?.IsPublic == true && p.GetIndexParameters().Length == 0)
                .DistinctBy(p => p.Name)
                .Select(p => (GridViewColumn)GridViewDataColumn.Generate(p, this))
                .ToList();
            RebuildColumns();
        }

        internal void RebuildColumns()
        {
            var view = (WpfGridView)View;
            view.Columns.Clear();
            foreach (var column in ShownColumns)
            {
                var wpfColumn = new WpfGridViewColumn
                {
                    Header = new GridViewHeaderCell { Content = column.Header },
                    CellTemplate = column.CreateCellTemplate()
                };
                if (!double.IsNaN(column.Width))
                    wpfColumn.Width = column.Width;
                view.Columns.Add(wpfColumn);
            }
            view.AllowsColumnReorder = CanUserReorderColumns;
        }

        private void ApplyGroupStyle()
        {
            GroupStyle.Clear();
            if (GroupHeaderTemplate != null)
                GroupStyle.Add(new GroupStyle { HeaderTemplate = GroupHeaderTemplate });
        }

        private void OnHeaderClick(object sender, RoutedEventArgs e)
        {
            if (!CanUserSortColumns || e.OriginalSource is not GridViewColumnHeader { Column: { } wpfColumn })
                return;
            var view = (WpfGridView)View;
            var column = ShownColumns.ElementAtOrDefault(view.Columns.IndexOf(wpfColumn));
            if (column is not GridViewDataColumn { IsSortable: true })
                return;

            Sorting?.Invoke(this, EventArgs.Empty);
            var existing = SortDescriptors.OfType<ColumnSortDescriptor>().FirstOrDefault(d => d.Column == column);
            using (DeferRefresh())
            {
                // Descriptors of other columns are always dropped, so only one column sorts at a
                // time. Telerik keeps them when Shift is held during the click, sorting by several
                // columns.
                foreach (var other in SortDescriptors.OfType<ColumnSortDescriptor>().Where(d => d != existing).ToList())
                    SortDescriptors.Remove(other);
                if (existing == null)
                    SortDescriptors.Add(new ColumnSortDescriptor { Column = column, SortDirection = ListSortDirection.Ascending });
                else if (existing.SortDirection == ListSortDirection.Ascending)
                    existing.SortDirection = ListSortDirection.Descending;
                else
                    SortDescriptors.Remove(existing);
                ApplySort();
            }
            Sorted?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Sorts the items view by the descriptors, first one first.</summary>
        private void ApplySort()
        {
            if (ItemsSource == null)
                return;
            if (CollectionViewSource.GetDefaultView(ItemsSource) is ListCollectionView view)
                view.CustomSort = SortDescriptors.Count == 0 ? null : new SortDescriptorComparer(SortDescriptors.ToList());
        }

        private sealed class SortDescriptorComparer(IReadOnlyList<ISortDescriptor> descriptors) : IComparer
        {
            public int Compare(object x, object y)
            {
                foreach (var descriptor in descriptors)
                {
                    int result = Comparer.Default.Compare(descriptor.GetSortValue(x), descriptor.GetSortValue(y));
                    if (result != 0)
                        return descriptor.SortDirection == ListSortDirection.Descending ? -result : result;
                }
                return 0;
            }
        }
    }

    /// <summary>The grid's items, with count, index, lookup and change notice.</summary>
    public sealed class DataItemCollection(ItemCollection items) : IEnumerable
    {
        public int Count => items.Count;
        public object this[int index] => items[index];
        public bool Contains(object item) => items.Contains(item);
        public IEnumerator GetEnumerator() => ((IEnumerable)items).GetEnumerator();

        public event NotifyCollectionChangedEventHandler CollectionChanged
        {
            add => ((INotifyCollectionChanged)items).CollectionChanged += value;
            remove => ((INotifyCollectionChanged)items).CollectionChanged -= value;
        }
    }

    public class GridViewColumnCollection : ObservableCollection<GridViewColumn>
    {
        public GridViewColumn this[string uniqueName] => this.FirstOrDefault(c => c.UniqueName == uniqueName);
    }

    public class SelectionChangeEventArgs : RoutedEventArgs
    {
        public SelectionChangeEventArgs(RoutedEvent routedEvent, object source, IList removedItems, IList addedItems)
            : base(routedEvent, source)
        {
            RemovedItems = removedItems;
            AddedItems = addedItems;
        }

        public IList AddedItems { get; }
        public IList RemovedItems { get; }
    }

    /// <summary>
    /// Only None exists here. Telerik's enum also has members such as Cells and Header.
    /// </summary>
    public enum GridViewClipboardCopyMode { None }

    /// <summary>
    /// Only RealTime exists here. Telerik's enum also has Deferred.
    /// </summary>
    public enum ScrollUpdateMode { RealTime }

    /// <summary>
    /// Only FullRow exists here. Telerik's enum also has Cell and Mixed.
    /// </summary>
    public enum GridViewSelectionUnit { FullRow }

    /// <summary>A grid column: a header over cells shown with CellTemplate.</summary>
    public class GridViewColumn : DependencyObject
    {
        public static readonly DependencyProperty IsVisibleProperty = DependencyProperty.Register(
            nameof(IsVisible), typeof(bool), typeof(GridViewColumn),
            new PropertyMetadata(true, (d, _) => ((GridViewColumn)d).Owner?.RebuildColumns()));

        internal RadGridView Owner { get; set; }

        public object Header { get; set; }
        public double Width { get; set; } = double.NaN;
        public string UniqueName { get; set; }
        public DataTemplate CellTemplate { get; set; }
        public string SortMemberPath { get; set; }

        public bool IsVisible
        {
            get => (bool)GetValue(IsVisibleProperty);
            set => SetValue(IsVisibleProperty, value);
        }

        /// <summary>No filter is kept on a column, so there is nothing to clear.</summary>
        public void ClearFilters() { }

        /// <summary>Each cell is a GridViewCell whose content is the row item.</summary>
        internal DataTemplate CreateCellTemplate()
        {
            var cell = new FrameworkElementFactory(typeof(GridViewCell));
            cell.SetBinding(ContentControl.ContentProperty, new Binding());
            cell.SetValue(ContentControl.ContentTemplateProperty, CellTemplate ?? CreateDefaultContentTemplate());
            ConfigureCell(cell);
            var template = new DataTemplate { VisualTree = cell };
            template.Seal();
            return template;
        }

        private protected virtual DataTemplate CreateDefaultContentTemplate() => null;

        private protected virtual void ConfigureCell(FrameworkElementFactory cell) { }
    }

    /// <summary>A column showing the value of DataMemberBinding as text.</summary>
    public class GridViewDataColumn : GridViewColumn
    {
        public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register(
            nameof(Foreground), typeof(Brush), typeof(GridViewDataColumn));

        public Binding DataMemberBinding { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsSortable { get; set; } = true;
        public Style CellContentStyle { get; set; }

        public Brush Foreground
        {
            get => (Brush)GetValue(ForegroundProperty);
            set => SetValue(ForegroundProperty, value);
        }

        internal string MemberPath => SortMemberPath ?? DataMemberBinding?.Path?.Path;

        /// <summary>The generated column of a property: an editor where the property can be set, else its text.</summary>
        internal static GridViewDataColumn Generate(PropertyInfo property, RadGridView owner)
        {
            var column = new GridViewDataColumn
            {
                Header = property.Name,
                DataMemberBinding = new Binding(property.Name),
                IsReadOnly = owner.IsReadOnly || property.SetMethod?.IsPublic != true,
                Owner = owner
            };
            var type = property.PropertyType;
            var binding = new Binding(property.Name) { Mode = BindingMode.TwoWay };
            FrameworkElementFactory editor;
            if (column.IsReadOnly)
                return column;
            if (type == typeof(bool))
            {
                editor = new FrameworkElementFactory(typeof(CheckBox));
                editor.SetBinding(ToggleButton.IsCheckedProperty, binding);
            }
            else if (type.IsEnum)
            {
                editor = new FrameworkElementFactory(typeof(ComboBox));
                editor.SetValue(ItemsControl.ItemsSourceProperty, Enum.GetValues(type));
                editor.SetBinding(Selector.SelectedItemProperty, binding);
            }
            else if (TypeDescriptor.GetConverter(type).CanConvertFrom(typeof(string)))
            {
                editor = new FrameworkElementFactory(typeof(TextBox));
                editor.SetBinding(TextBox.TextProperty, binding);
            }
            else
                return column;
            column.CellTemplate = new DataTemplate { VisualTree = editor };
            column.CellTemplate.Seal();
            return column;
        }

        private protected override DataTemplate CreateDefaultContentTemplate()
        {
            if (DataMemberBinding == null)
                return null;
            var element = CreateValueElement();
            var template = new DataTemplate { VisualTree = element };
            template.Seal();
            return template;
        }

        private protected virtual FrameworkElementFactory CreateValueElement()
        {
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, DataMemberBinding);
            return text;
        }

        private protected override void ConfigureCell(FrameworkElementFactory cell)
        {
            if (CellContentStyle != null)
                cell.SetValue(FrameworkElement.StyleProperty, CellContentStyle);
            if (Foreground != null)
                cell.SetValue(Control.ForegroundProperty, Foreground);
        }
    }

    /// <summary>A column showing DataMemberBinding in a check box.</summary>
    public class GridViewCheckBoxColumn : GridViewDataColumn
    {
        private protected override FrameworkElementFactory CreateValueElement()
        {
            var box = new FrameworkElementFactory(typeof(CheckBox));
            box.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, DataMemberBinding);
            box.SetValue(UIElement.IsEnabledProperty, !IsReadOnly);
            return box;
        }
    }

    /// <summary>A column showing DataMemberBinding in a toggle button.</summary>
    public class GridViewToggleColumn : GridViewDataColumn
    {
        private protected override FrameworkElementFactory CreateValueElement()
        {
            var toggle = new FrameworkElementFactory(typeof(System.Windows.Controls.Primitives.ToggleButton));
            toggle.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, DataMemberBinding);
            toggle.SetValue(UIElement.IsEnabledProperty, !IsReadOnly);
            return toggle;
        }
    }

    /// <summary>A text column whose values follow Mask (kept for the caller; the text is shown as is).</summary>
    public class GridViewMaskedInputColumn : GridViewDataColumn
    {
        public string Mask { get; set; }
    }

    /// <summary>The row-details toggle column; rows here have no details, so its cells are empty.</summary>
    public class GridViewToggleRowDetailsColumn : GridViewColumn
    {
        public bool AutoGenerateDataTemplate { get; set; }
    }
}

namespace Telerik.Windows.Controls.GridView
{
    /// <summary>The container of one item of a RadGridView.</summary>
    public class GridViewRow : ListViewItem
    {
        public object Item => DataContext;

        /// <summary>
        /// Focus going to an editor in one of its cells selects the row alone (with Ctrl or Shift: too), as a
        /// click on the row does; the editor takes the click itself.
        /// </summary>
        public GridViewRow()
        {
            AddHandler(Keyboard.GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler((_, e) =>
            {
                if (e.NewFocus == this || IsSelected)
                    return;
                if (ItemsControl.ItemsControlFromItemContainer(this) is ListBox { SelectionMode: not SelectionMode.Single } list
                    && Keyboard.Modifiers == ModifierKeys.None)
                    list.UnselectAll();
                IsSelected = true;
            }), true);
        }
    }

    public class GridViewCellBase : ContentControl { }

    public class GridViewCell : GridViewCellBase { }

    public class GridViewHeaderCell : GridViewCellBase { }

    /// <summary>Sorts by a column's SortMemberPath, or else by its DataMemberBinding path.</summary>
    public class ColumnSortDescriptor : ISortDescriptor
    {
        public GridViewColumn Column { get; set; }
        public ListSortDirection SortDirection { get; set; }

        object ISortDescriptor.GetSortValue(object item) =>
            SortDescriptor.GetMemberValue(item, (Column as GridViewDataColumn)?.MemberPath ?? Column?.SortMemberPath);
    }
}
