/*
 * Keeps an editable working list of DMX channel definitions for a dialog. The constructor copies
 * the incoming entries into the observable Entries list and records each copy's starting name, so
 * OriginalName can still return it after edits. Replace swaps an edited definition in and carries
 * the recorded name over to it. TryValidate checks the whole list, and any change to the list's
 * membership raises a change notification for Span.
 */
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Helpers;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Calvavio.ErcDesigner.ViewModels;

public class DmxChannelListViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Keyed by the copy held in Entries, not by the caller's entry, so lookups must pass the
    /// object from Entries.
    /// </summary>
    private readonly Dictionary<CfgDmxChannelDefinition, string> _originalNames = [];
    private CfgDmxChannelDefinition _selectedEntry;

    public DmxChannelListViewModel(IEnumerable<CfgDmxChannelDefinition> entries)
    {
        Entries = new ObservableCollection<CfgDmxChannelDefinition>(entries.Select(e => e.Copy()));
        foreach (CfgDmxChannelDefinition d in Entries) { _originalNames[d] = d.Name; }

        // Keep Span in sync: a membership change invalidates it.
        Entries.CollectionChanged += (_, _) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Span)));
    }

    public ObservableCollection<CfgDmxChannelDefinition> Entries { get; }

    public CfgDmxChannelDefinition SelectedEntry
    {
        get => _selectedEntry;
        // Raises the notification on every assignment, including when the same entry is assigned
        // again.
        set { _selectedEntry = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedEntry))); }
    }

    public int Span => Entries.Span();

    public event PropertyChangedEventHandler PropertyChanged;

    protected void RaisePropertyChanged(string propertyName) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Returns null for an entry that was never recorded, such as one that was added after
    /// construction.
    /// </summary>
    public string OriginalName(CfgDmxChannelDefinition entry) =>
        _originalNames.GetValueOrDefault(entry);

    /// <summary>
    /// The edited object takes over the original's recorded name, so a renamed entry still maps to
    /// its starting name. The original must be in Entries, or IndexOf gives -1 and the indexer
    /// throws.
    /// </summary>
    public void Replace(CfgDmxChannelDefinition original, CfgDmxChannelDefinition edited)
    {
        _originalNames[edited] = _originalNames.GetValueOrDefault(original);
        _originalNames.Remove(original);
        Entries[Entries.IndexOf(original)] = edited;
        SelectedEntry = edited;
    }

    /// <summary>
    /// Checks ALL entries – not just the one being edited.
    /// </summary>
    public bool TryValidate(out string error)
    {
        try
        {
            Entries.Validate();
            error = null;
            return true;
        }
        catch (InvalidDataException ex)
        {
            error = ex.Message;
            return false;
        }
    }
}
