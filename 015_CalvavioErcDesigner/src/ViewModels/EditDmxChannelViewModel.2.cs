/*
 * Edits Entry, obtained from entry.Copy(), for one DMX channel definition, and exposes 1-based
 * channel numbers for the view. TryValidate checks Entry together with the other definitions
 * through DmxChannelLayout.Validate and turns an InvalidDataException into an error message.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcDesigner.ViewModels;

public class EditDmxChannelViewModel : INotifyPropertyChanged
{
    private readonly CfgDmxChannelDefinition[] _others;

    public CfgDmxChannelDefinition Entry { get; }
    public IReadOnlyList<LightType> Types => DmxChannelLayout.BasicTypes;
    /// <summary>
    /// The light type can be changed only for entries whose resource type is DmxTemplate.
    /// </summary>
    public bool CanChangeType => Entry.ResourceType == ResourceType.DmxTemplate;
    public string Name
    {
        get => Entry.Name;
        set => Entry.Name = value;
    }

    public int StartChannel
    {
        // Offset is 0-based and StartChannel is 1-based: StartChannel 1 means Offset 0.
        get => Entry.Offset + 1;
        set
        {
            Entry.Offset = value - 1;
            // Only OccupiedChannels is announced; StartChannel itself raises no change.
            Notify();
        }
    }

    public LightType LightType
    {
        get => Entry.LightType;
        set
        {
            if (Entry.LightType == value)
                return;
            Entry.LightType = value;
            // A new light type resets both dimmer flags and makes the scalar type Attribute.
            Entry.DimmerFirst = Entry.DimmerLast = false;
            Entry.ScalarType = DmxChannelType.Attribute;
            Notify();
        }
    }

    /// <summary>
    /// For example, Offset 9 and Span 3 give "10 – 12 (3 channels)".
    /// </summary>
    public string OccupiedChannels => $"{Entry.Offset + 1} – {Entry.Offset + Entry.Span} ({Entry.Span} channels)";

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Notify()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OccupiedChannels)));
    }

    public EditDmxChannelViewModel(CfgDmxChannelDefinition entry, IEnumerable<CfgDmxChannelDefinition> others)
    {
        Entry = entry.Copy();
        // The other definitions are taken once, when the view model is built.
        _others = others.ToArray();
    }

    public bool TryValidate(out string error)
    {
        try
        {
            // The others plus this entry are validated as one layout; on success the error is set
            // to null.
            DmxChannelLayout.Validate(_others.Append(Entry));
            error = null!;
            return true;
        }
        catch (InvalidDataException ex)
        {
            error = ex.Message;
            return false;
        }
    }
}
