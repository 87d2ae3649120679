/*
 * Lets the user reorder a copy of the group list by dragging rows, then hands the new order to a
 * callback supplied by the caller. Mouse down records the pressed row and point. Mouse move starts
 * a WPF drag once the system drag distance is passed. Drag over marks the insertion point with a
 * border on the row under the pointer and scrolls near the edges. Drop moves the group.
 * _dropTarget is shared by these handlers and is cleared after a drag, a drop or a leave.
 */
using System.Collections.ObjectModel;

using System.Windows;

using System.Windows.Controls;

using System.Windows.Input;

using System.Windows.Media;
using Calvavio.ErcDesigner.DataModels;

using Telerik.Windows.Controls;

namespace Calvavio.ErcDesigner.EditorDialogs
{
    /// <summary>
    /// The full group list with mouse drag-and-drop ordering.
    /// </summary>

    public partial class ReorderGroupsDialog : RadWindow
    {
        /// <summary>
        /// Working copy shown in the list; reordering moves items here, and Accept passes this
        /// order back.
        /// </summary>
        private readonly ObservableCollection<RoomOrganizationNodeModel> _groups;

        private readonly Action<IReadOnlyList<RoomOrganizationNodeModel>> _accept;

        /// <summary>
        /// Row pressed on mouse down; null means no drag is pending. It is cleared on button
        /// release or when a drag starts, so one press starts at most one drag.
        /// </summary>
        private RoomOrganizationNodeModel? _dragGroup;

        private Point _dragStart;

        private ListBoxItem? _dropTarget;

        public ReorderGroupsDialog(IEnumerable<RoomOrganizationNodeModel> groups, Action<IReadOnlyList<RoomOrganizationNodeModel>> accept)
        {
            InitializeComponent();
            _groups = new ObservableCollection<RoomOrganizationNodeModel>(groups);

            _accept = accept;
            groupsList.ItemsSource = _groups;
        }

        /// <summary>
        /// Maps the element under the pointer to its ListBoxItem container, or returns null when
        /// the pointer is not over a row.
        /// </summary>
        private ListBoxItem? ItemAt(DragEventArgs e)
        {
            return ItemsControl.ContainerFromElement(groupsList, e.OriginalSource as DependencyObject) as ListBoxItem;
        }

        private void Groups_MouseDown(object sender, MouseButtonEventArgs e)
        {
            _dragStart = e.GetPosition(groupsList);
            _dragGroup = (ItemsControl.ContainerFromElement(groupsList, e.OriginalSource as DependencyObject) as ListBoxItem)?.DataContext as RoomOrganizationNodeModel;
        }

        private void Groups_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton is not MouseButtonState.Pressed)
            {
                _dragGroup = null;
                return;

            }

            if (_dragGroup is null)
            {
                return;

            }

            // The drag begins only once movement reaches the system minimum on either axis, so
            // small jitters stay clicks.
            var distance = e.GetPosition(groupsList) - _dragStart;
            if (Math.Abs(distance.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(distance.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;

            }

            // Cleared before DoDragDrop, which blocks until the drop ends, so that later move
            // events cannot start a second drag.
            var group = _dragGroup;
            _dragGroup = null;
            try
            {
                DragDrop.DoDragDrop(groupsList, new DataObject(typeof(GroupDrag), new GroupDrag(this, group)), DragDropEffects.Move);
            }
            finally
            {
                ClearDropTarget();
            }
        }

        /// <summary>
        /// Accepts only payloads from this dialog instance whose group is still in the list;
        /// anything else shows no-drop.
        /// </summary>
        private bool IsOwnDrag(DragEventArgs e) => e.Data.GetData(typeof(GroupDrag)) is GroupDrag drag && drag.Owner == this && _groups.Contains(drag.Group);

        private void Groups_DragOver(object sender, DragEventArgs e)
        {
            // The old highlight is removed first, so only the row currently under the pointer is
            // marked.
            ClearDropTarget();
            e.Handled = true;
            e.Effects = IsOwnDrag(e) ? DragDropEffects.Move : DragDropEffects.None;
            if (e.Effects is DragDropEffects.None)
            {
                return;
            }

            var point = e.GetPosition(groupsList);
            var scroll = FindScrollViewer(groupsList);
            // Within 24 pixels of the top or bottom edge, the list scrolls one line per drag-over
            // event.
            if (point.Y < 24)
            {
                scroll?.LineUp();
            }
            else if (point.Y > groupsList.ActualHeight - 24)
            {
                scroll?.LineDown();
            }

            _dropTarget = ItemAt(e);
            if (_dropTarget is null)
            {
                return;
            }

            // The upper half of a row means insert before it (top border); the lower half means
            // insert after it (bottom border).
            var aboveMiddle = e.GetPosition(_dropTarget).Y < _dropTarget.ActualHeight / 2;
            _dropTarget.BorderBrush = SystemColors.HighlightBrush;
            _dropTarget.BorderThickness = aboveMiddle ? new Thickness(0, 2, 0, 0) : new Thickness(0, 0, 0, 2);
        }

        private void Groups_Drop(object sender, DragEventArgs e)
        {
            e.Handled = true;
            if (IsOwnDrag(e))
            {
                var drag = (GroupDrag)e.Data.GetData(typeof(GroupDrag))!;
                var item = ItemAt(e);
                int target;
                if (item?.DataContext is RoomOrganizationNodeModel over)
                {
                    // The index counts the dragged group still in place, and the decrement below
                    // corrects for its removal. Example: with A,B,C,D, dragging A (0) onto the
                    // lower half of C gives 2+1=3, then 2, and Move(0,2) yields B,C,A,D.
                    target = _groups.IndexOf(over) + (e.GetPosition(item).Y >= item.ActualHeight / 2 ? 1 : 0);
                }
                else
                {
                    // Dropping below the last row or on empty space appends to the end.
                    target = _groups.Count;

                }

                var from = _groups.IndexOf(drag.Group);
                if (target > from)
                {
                    target--;

                }

                if (from != target)
                {
                    _groups.Move(from, target);
                }

                groupsList.SelectedItem = drag.Group;
                groupsList.ScrollIntoView(drag.Group);
                e.Effects = DragDropEffects.Move;
            }
            else
            {
                e.Effects = DragDropEffects.None;

            }

            ClearDropTarget();
        }

        private void Groups_DragLeave(object sender, DragEventArgs e) => ClearDropTarget();

        private void ClearDropTarget()
        {
            if (_dropTarget is null)
            {
                return;
            }

            _dropTarget.ClearValue(Control.BorderBrushProperty);
            _dropTarget.ClearValue(Control.BorderThicknessProperty);
            _dropTarget = null;
        }

        private static ScrollViewer? FindScrollViewer(DependencyObject parent)
        {
            if (parent is ScrollViewer scroll)
            {
                return scroll;
            }

            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var found = FindScrollViewer(VisualTreeHelper.GetChild(parent, i));
                if (found is not null)
                {
                    return found;
                }
            }

            return null;
        }

        private void Accept_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Passes a snapshot array. ArgumentException or InvalidOperationException from the
                // callback is shown and keeps the dialog open; other exceptions propagate.
                _accept(_groups.ToArray());
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                errorMessage.Text = ex.Message;
                return;
            }

            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Drag payload that ties the group to the dialog that started the drag.
        /// </summary>
        private sealed record GroupDrag(ReorderGroupsDialog Owner, RoomOrganizationNodeModel Group);
    }
}
