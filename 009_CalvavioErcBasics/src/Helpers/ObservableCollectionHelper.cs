/*
 * Extension methods that add or remove many items on ObservableCollection and BindingList one call
 * at a time, so each item raises its own change notification, plus a converter to
 * ObservableCollection. AddMultiple and ToObservableCollection both go through the
 * ObservableCollection AddRange.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Calvavio.ErcBasics.Helpers
{
    public static class ObservableCollectionHelper
    {
        /// <summary>
        /// Wrapper for ObservableCollection.Add() - N-times to enable OneWayToSource bindings to lists etc.
        /// </summary>
        public static void AddRange<T>(this ObservableCollection<T> lista, IEnumerable<T> items)
        {
            // A null items sequence is ignored rather than throwing.
            if (items is not null)
            {
                foreach (var item in items)
                {
                    lista.Add(item);
                }
            }
        }

        public static void AddMultiple<T>(this ObservableCollection<T> lista, IEnumerable<T> items)
        {
            lista.AddRange(items);
        }
        
        public static void RemoveRange<T>(this ObservableCollection<T> lista, IEnumerable<T> items)
        {
            if (items != null)
            {
                foreach (var item in items)
                {
                    // Remove deletes only the first matching item and silently skips items that
                    // are not present, so each duplicate in items removes one occurrence.
                    lista.Remove(item);
                }
            }
        }

        public static void ClearOneByOne<T>(this ObservableCollection<T> lista)
        {
            // Iterates over a snapshot copy because removing from the collection while enumerating
            // it would throw.
            foreach (var item in lista.ToArray())
            {
                lista.Remove(item);
            }
        }

        /// <summary>
        /// Wrapper for BindingList.Add() - N-times to enable OneWayToSource bindings to lists etc.
        /// </summary>
        public static void AddRange<T>(this BindingList<T> lista, IEnumerable<T> items)
        {
            if (items is not null)
            {
                foreach (var item in items)
                {
                    lista.Add(item);
                }
            }
        }

        /// <summary>
        /// Returns an ObservableCollection&lt;T&gt;
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="items">List to convert to ObservableCollection</param>
        /// <returns></returns>
        public static ObservableCollection<T> ToObservableCollection<T>(this IEnumerable<T> items)
        {
            var obsCollection = new ObservableCollection<T>();
            // A null items argument yields an empty collection.
            obsCollection.AddRange(items);
            return obsCollection;
        }

    }
}
