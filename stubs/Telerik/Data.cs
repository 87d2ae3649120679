// Stands in for Telerik UI for WPF: the sort and filter descriptors of the data grid.
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Telerik.Windows.Data
{
    public interface ISortDescriptor
    {
        ListSortDirection SortDirection { get; set; }

        /// <summary>The value an item is sorted by.</summary>
        object GetSortValue(object item);
    }

    /// <summary>Sorts by the value of a property path (Member).</summary>
    public class SortDescriptor : ISortDescriptor
    {
        public string Member { get; set; }
        public ListSortDirection SortDirection { get; set; }

        public object GetSortValue(object item) => GetMemberValue(item, Member);

        internal static object GetMemberValue(object item, string path)
        {
            if (string.IsNullOrEmpty(path))
                return item;
            object value = item;
            foreach (var name in path.Split('.'))
            {
                if (value == null)
                    return null;
                value = TypeDescriptor.GetProperties(value)[name]?.GetValue(value);
            }
            return value;
        }
    }

    /// <summary>Sorts items of type T by the key SortingExpression gives.</summary>
    public class SortDescriptor<T, TKey> : ISortDescriptor
    {
        public Func<T, TKey> SortingExpression { get; set; }
        public ListSortDirection SortDirection { get; set; }

        public object GetSortValue(object item) => item is T typed && SortingExpression != null ? SortingExpression(typed) : null;
    }

    public class SortDescriptorCollection : ObservableCollection<ISortDescriptor> { }

    /// <summary>The grid's filters; notices can be held back while several changes are made.</summary>
    public class FilterDescriptorCollection : ObservableCollection<object>
    {
        private bool _suspended;
        private bool _changedWhileSuspended;

        public void SuspendNotifications() => _suspended = true;

        public void ResumeNotifications()
        {
            _suspended = false;
            if (_changedWhileSuspended)
            {
                _changedWhileSuspended = false;
                OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
            }
        }

        protected override void OnCollectionChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (_suspended)
                _changedWhileSuspended = true;
            else
                base.OnCollectionChanged(e);
        }
    }
}
