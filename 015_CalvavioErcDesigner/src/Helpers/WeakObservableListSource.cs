/*
 * Wraps an observable list so that a view can bind to it without the source holding the wrapper
 * alive. List operations pass straight through to the source. The source's change notifications
 * arrive through the weak CollectionChangedEventManager and are re-raised with the wrapper as
 * sender until Dispose is called.
 */
using System.Collections;
using System.Collections.Specialized;

namespace Calvavio.ErcDesigner.Helpers;

internal sealed class WeakObservableListSource : IList, INotifyCollectionChanged, IDisposable
{
    private readonly IList _source;
    private readonly INotifyCollectionChanged _publisher;
    private bool _disposed;

    internal WeakObservableListSource(IList source)
    {
        _source = source;
        // The source must implement INotifyCollectionChanged; otherwise this cast throws and no
        // wrapper is created.
        _publisher = (INotifyCollectionChanged)source;
        CollectionChangedEventManager.AddHandler(_publisher, SourceChanged);
    }

    private void SourceChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (!_disposed)
        {
            // The flag check stops forwarding once the wrapper is disposed.
            CollectionChanged?.Invoke(this, e);
        }
    }

    public event NotifyCollectionChangedEventHandler? CollectionChanged;

    public object? this[int index]
    {
        get => _source[index];
        set => _source[index] = value;
    }

    public int Count => _source.Count;
    public bool IsFixedSize => _source.IsFixedSize;
    public bool IsReadOnly => _source.IsReadOnly;
    public bool IsSynchronized => _source.IsSynchronized;
    public object SyncRoot => _source.SyncRoot;
    public int Add(object? value) => _source.Add(value);
    public void Clear() => _source.Clear();
    public bool Contains(object? value) => _source.Contains(value);
    public int IndexOf(object? value) => _source.IndexOf(value);
    public void Insert(int index, object? value) => _source.Insert(index, value);
    public void Remove(object? value) => _source.Remove(value);
    public void RemoveAt(int index) => _source.RemoveAt(index);
    public void CopyTo(Array array, int index) => _source.CopyTo(array, index);
    public IEnumerator GetEnumerator() => _source.GetEnumerator();

    /// <summary>
    /// Dispose only detaches notifications; reads and writes still reach the source afterwards, and
    /// a second call does nothing.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        CollectionChangedEventManager.RemoveHandler(_publisher, SourceChanged);
    }
}
