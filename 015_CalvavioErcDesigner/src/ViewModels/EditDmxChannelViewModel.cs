/*
 * Edits one channel definition through Entry, which holds entry.Copy(), and checks the result
 * against the fixture's other channels. StartChannel shows the zero-based Offset as a one-based
 * number, and OccupiedChannels reports the range the entry covers. TryValidate turns an
 * InvalidDataException from DmxChannelLayout.Validate into an error message.
 */
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using System.ComponentModel;

namespace Calvavio.ErcDesigner.ViewModels;

public class EditDmxChannelViewModel : INotifyPropertyChanged
{
    private readonly CfgDmxChannelDefinition[] _others;

    public CfgDmxChannelDefinition Entry { get; }
    public IReadOnlyList<LightType> Types => DmxChannelLayout.BasicTypes;
    public bool CanChangeType => Entry.ResourceType == ResourceType.Light;
    public string Name { get => Entry.Name; set => Entry.Name = value; }
    /// <summary>
    /// Setting StartChannel 1 stores Offset 0.
    /// </summary>
    public int StartChannel { get => Entry.Offset + 1; set { Entry.Offset = value - 1; Notify(); } }
    public LightType LightType
    {
        get => Entry.LightType;
        set
        {
            if (Entry.LightType == value)
                return;
            Entry.LightType = value;
            // Changing the light type resets both dimmer flags and sets the scalar type back to
            // Dimmer.
            Entry.DimmerFirst = Entry.DimmerLast = false;
            Entry.ScalarType = DmxChannelType.Dimmer;
            Notify();
        }
    }

    /// <summary>
    /// With Offset 9 and Span 3 this shows "10 – 12 (3 channels)".
    /// </summary>
    public string OccupiedChannels => $"{Entry.Offset + 1} – {Entry.Offset + Entry.Span} ({Entry.Span} channels)";

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Always raises the change for OccupiedChannels only, whichever property changed.
    /// </summary>
    private void Notify() => PropertyChanged?.Invoke(this, new(nameof(OccupiedChannels)));

    public EditDmxChannelViewModel(CfgDmxChannelDefinition entry, IEnumerable<CfgDmxChannelDefinition> others)
    {
        Entry = entry.Copy();
        _others = others.ToArray();
    }

    public bool TryValidate(out string? error)
    {
        try
        {
            // Validate receives the other channels plus the edited entry as one layout. Only
            // InvalidDataException is caught, so any other exception passes to the caller.
            DmxChannelLayout.Validate(_others.Append(Entry));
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
