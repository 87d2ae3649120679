/*
 * Shows the RFID readers of the open room as rows with their tag serial and the name of the
 * matching library token. The rows are kept in step with the reader and token collections of the
 * director's RfidViewModel. Reader list changes, token list changes, reader and token property
 * changes and editing-state changes arrive through weak event managers. While the organization
 * tracker defers refreshes, list changes are only flagged and are replayed when the tracker's
 * Changed event fires. Rows store nothing but the reader and compute every value on read, so a
 * refresh only raises notifications.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Services;

namespace Calvavio.ErcDesigner.ViewModels;

/// <summary>
/// Source for the read-only RFID Tag Library screen. It owns only an in-memory projection: reader
/// and reference changes update two visible facts, while all other logic/rendering state remains
/// untouched. There is deliberately no save, export, import, or object factory method here.
/// </summary>
public sealed class RfidTagLibraryViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Keyed by reader instance, so a sync can find the row to remove and skip readers that already
    /// have one.
    /// </summary>
    private readonly Dictionary<RfidModel, RfidLibraryReaderRow> _readers = new();
    /// <summary>
    /// Tokens currently subscribed to, kept only so a sync can diff against RfidTokenList and
    /// Dispose can unsubscribe.
    /// </summary>
    private readonly HashSet<TokenModel> _tokens = new();
    private readonly RoomDirector _director;
    /// <summary>
    /// Starts true, so the screen first lists only readers that hold a tag.
    /// </summary>
    private bool _onlyWithTags = true;
    /// <summary>
    /// Set when a list change arrives during a deferred refresh, and cleared by BatchCompleted when
    /// it replays the sync.
    /// </summary>
    private bool _readersPending;
    private bool _tokensPending;

    public ObservableCollection<RfidLibraryReaderRow> Readers { get; } = new();
    public ICollectionView VisibleReaders { get; }
    public event PropertyChangedEventHandler? PropertyChanged;

    public RfidTagLibraryViewModel(RoomDirector director)
    {
        _director = director;
        // The filter hides a row only when OnlyWithTags is on and the row's HasTag is false.
        VisibleReaders = new ListCollectionView(Readers)
        {
            Filter = item => !OnlyWithTags || ((RfidLibraryReaderRow)item).HasTag
        };

        CollectionChangedEventManager.AddHandler(director.RfidViewModel.ItemCollection, ReadersChanged);
        CollectionChangedEventManager.AddHandler(director.RfidViewModel.RfidTokenList, TokensChanged);
        // An empty property name subscribes to every property change; DirectorChanged picks out
        // the three it needs.
        PropertyChangedEventManager.AddHandler(director, DirectorChanged, "");
        WeakEventManager<RoomOrganizationTracker, EventArgs>.AddHandler(
            director.OrganizationTracker, nameof(RoomOrganizationTracker.Changed), BatchCompleted);

        // The initial sync fills the rows and token subscriptions, because the handlers above only
        // react to later changes.
        SyncReaders();
        SyncTokens();
    }

    public bool OnlyWithTags
    {
        get => _onlyWithTags;
        set
        {
            if (_onlyWithTags == value)
                return;

            _onlyWithTags = value;
            // The filter is re-run, and both properties are raised because AllReaders is derived
            // from this one.
            VisibleReaders.Refresh();
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OnlyWithTags)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AllReaders)));
        }
    }

    /// <summary>
    /// Setting false is ignored, so the filter is turned back on only by setting OnlyWithTags to
    /// true.
    /// </summary>
    public bool AllReaders
    {
        get => !OnlyWithTags;
        set
        {
            if (value)
                OnlyWithTags = false;
        }
    }

    /// <summary>
    /// Rows read this through CanAddToLibrary, and DirectorChanged refreshes the rows when any of
    /// these three director properties changes.
    /// </summary>
    internal bool CanEdit => _director.CurrentRoom != null
        && _director.ProjectContentEditingEnabled
        && _director.LogicEditEnabled;

    /// <summary>
    /// Takes the first token whose Token equals the serial, ignoring case: serial "04A1" matches
    /// token "04a1" and returns its Name, and a missing match or an empty Name gives "-".
    /// </summary>
    internal string FriendlyName(string serial) =>
        _director.RfidViewModel.RfidTokenList
            .FirstOrDefault(t => string.Equals(t.Token, serial, StringComparison.OrdinalIgnoreCase))
            ?.Name is { Length: > 0 } name
            ? name
            : "-";

    private void ReadersChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // During a deferred refresh the change is only flagged, so a batch of edits causes one
        // sync in BatchCompleted instead of one per change.
        if (_director.OrganizationTracker.IsRefreshDeferred)
        {
            _readersPending = true;
            return;
        }

        SyncReaders();
    }

    private void TokensChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (_director.OrganizationTracker.IsRefreshDeferred)
        {
            _tokensPending = true;
            _director.OrganizationTracker.Refresh();
            return;
        }

        SyncTokens();
    }

    /// <summary>
    /// Runs on every tracker Changed event but syncs only what was flagged, so the event is a no-op
    /// when nothing is pending.
    /// </summary>
    private void BatchCompleted(object? sender, EventArgs e)
    {
        if (_readersPending)
        {
            _readersPending = false;
            SyncReaders();
        }
        if (_tokensPending)
        {
            _tokensPending = false;
            SyncTokens();
        }
    }

    /// <summary>
    /// Removes first, then appends rows for new readers. Surviving rows keep their place, so the
    /// order of Readers can differ from ItemCollection after an insert.
    /// </summary>
    private void SyncReaders()
    {
        var current = _director.RfidViewModel.ItemCollection.ToHashSet();
        // ToArray takes a snapshot of the removed keys before the loop removes them from _readers.
        foreach (var removed in _readers.Keys.Except(current).ToArray())
        {
            PropertyChangedEventManager.RemoveHandler(removed, ReaderChanged, "");
            Readers.Remove(_readers[removed]);
            _readers.Remove(removed);
        }
        foreach (var added in current.Where(r => !_readers.ContainsKey(r)))
        {
            var row = new RfidLibraryReaderRow(added, this);
            _readers.Add(added, row);
            Readers.Add(row);
            PropertyChangedEventManager.AddHandler(added, ReaderChanged, "");
        }
        VisibleReaders.Refresh();
    }

    private void SyncTokens()
    {
        var current = _director.RfidViewModel.RfidTokenList.ToHashSet();
        // Both loops take a snapshot with ToArray, because their queries read _tokens while the
        // loop body changes it.
        foreach (var removed in _tokens.Except(current).ToArray())
        {
            PropertyChangedEventManager.RemoveHandler(removed, TokenChanged, "");
            _tokens.Remove(removed);
        }
        foreach (var added in current.Except(_tokens).ToArray())
        {
            _tokens.Add(added);
            PropertyChangedEventManager.AddHandler(added, TokenChanged, "");
        }
        // Adding or removing a token can change any row's friendly name, so every row is
        // refreshed.
        RefreshRows();
    }

    private void ReaderChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Changes to other reader properties are ignored.
        if (e.PropertyName is not (nameof(RfidModel.Id) or nameof(RfidModel.Name)
            or nameof(RfidModel.RawValue) or nameof(RfidModel.Value)))
            return;

        if (sender is RfidModel reader && _readers.TryGetValue(reader, out var row))
            row.Refresh();
        // The filter is re-run because a RawValue change can flip the row's HasTag.
        VisibleReaders.Refresh();
    }

    /// <summary>
    /// Any change to any token can alter a friendly name, so every row is re-notified.
    /// </summary>
    private void TokenChanged(object? sender, PropertyChangedEventArgs e) => RefreshRows();

    private void DirectorChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(RoomDirector.CurrentRoom)
            or nameof(RoomDirector.LogicEditEnabled)
            or nameof(RoomDirector.ProjectContentEditingEnabled))
            RefreshRows();
    }

    private void RefreshRows()
    {
        foreach (var row in Readers)
            row.Refresh();
    }

    /// <summary>
    /// Unsubscribes from the same director objects used at construction. The rows and the Readers
    /// collection are left in place.
    /// </summary>
    public void Dispose()
    {
        CollectionChangedEventManager.RemoveHandler(_director.RfidViewModel.ItemCollection, ReadersChanged);
        CollectionChangedEventManager.RemoveHandler(_director.RfidViewModel.RfidTokenList, TokensChanged);
        PropertyChangedEventManager.RemoveHandler(_director, DirectorChanged, "");
        WeakEventManager<RoomOrganizationTracker, EventArgs>.RemoveHandler(
            _director.OrganizationTracker, nameof(RoomOrganizationTracker.Changed), BatchCompleted);
        foreach (var reader in _readers.Keys)
            PropertyChangedEventManager.RemoveHandler(reader, ReaderChanged, "");
        foreach (var token in _tokens)
            PropertyChangedEventManager.RemoveHandler(token, TokenChanged, "");
    }
}

/// <summary>
/// Holds only the reader and its owner. Every property reads through to them on each get, and
/// Refresh just re-raises the notifications.
/// </summary>
public sealed class RfidLibraryReaderRow : INotifyPropertyChanged
{
    private RfidTagLibraryViewModel owner;
    public RfidLibraryReaderRow(RfidModel reader, RfidTagLibraryViewModel owner)
    {
        this.owner = owner;
        Reader = reader;
    }
    public RfidModel Reader { get; }
    public string Name => Reader.Id;
    /// <summary>
    /// RawValue " - " trims to "-" and gives false, null or blank also gives false, and "04A1"
    /// gives true.
    /// </summary>
    public bool HasTag => !string.IsNullOrWhiteSpace(Reader.RawValue) && Reader.RawValue.Trim() != "-";
    /// <summary>
    /// Returns RawValue as stored, without trimming.
    /// </summary>
    public string SerialNumber => HasTag ? Reader.RawValue : "-";
    public string FriendlyName => HasTag ? owner.FriendlyName(SerialNumber) : "-";
    /// <summary>
    /// True only when the reader holds a tag and the owner reports the room as editable.
    /// </summary>
    public bool CanAddToLibrary => HasTag && owner.CanEdit;
    public event PropertyChangedEventHandler? PropertyChanged;

    internal void Refresh()
    {
        foreach (var name in new[] { nameof(Name), nameof(HasTag), nameof(SerialNumber), nameof(FriendlyName), nameof(CanAddToLibrary) })
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
