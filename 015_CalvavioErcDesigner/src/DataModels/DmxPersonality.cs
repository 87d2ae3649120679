/*
 * Holds a named, titled DMX personality whose layout lives either in Channels, as channel
 * definitions, or in legacy part and channel arrays. While Channels is set, the DmxParts and
 * DmxChannels getters build new objects from it on every read and ignore the legacy arrays.
 * GetChannels works in the other direction: when Channels is null, it converts the legacy data
 * into definitions. ChannelSpan is computed from that result.
 */
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Helpers;
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Calvavio.ErcDesigner.DataModels {
  public class DmxPersonality : INotifyPropertyChanged {
    private string _name;
    private string _title;
    private DmxPart[] _legacyParts = Array.Empty<DmxPart>();
    private DmxChannel[] _legacyChannels = Array.Empty<DmxChannel>();
    private CfgDmxChannelDefinition[] _channels;

    public bool IsBuiltIn { get; set; }

    public CfgDmxChannelDefinition[] Channels {
      get => _channels;
      set { _channels = value; NotifyPropertyChanged(); }
    }

    /// <summary>
    /// Objects returned while Channels is set are new on every read, so edits made to them are not
    /// kept.
    /// </summary>
    public DmxPart[] DmxParts {
      get {
        if (Channels != null)
          return Channels.Select(e => new DmxPart {
            Name = e.Name,
            ResourceType = e.ResourceType,
            LightType = e.LightType,
            OutputMode = e.OutputMode
          }).ToArray();
        return _legacyParts;
      }
      // Setting null stores an empty array, so the legacy arrays themselves never hold null.
      set => _legacyParts = value ?? Array.Empty<DmxPart>();
    }

    public DmxChannel[] DmxChannels {
      get {
        // DmxChannelLayout expands each definition into its individual channels before the
        // conversion.
        if (Channels != null)
          return Channels.SelectMany(DmxChannelLayout.Expand).Select(c => new DmxChannel {
            Offset = c.Offset, Resolution = c.Resolution, PartName = c.PartName, ChannelType = c.ChannelType, CustomType = c.CustomType
          }).ToArray();
        return _legacyChannels;
      }
      set => _legacyChannels = value ?? Array.Empty<DmxChannel>();
    }

    public CfgDmxChannelDefinition[] GetChannels() {
      return Channels ?? DmxChannelLayout.FromLegacy(DmxParts.Select(p => new CfgDmxPart {
        Name = p.Name, ResourceType = p.ResourceType, LightType = p.LightType, OutputMode = p.OutputMode
      }).ToArray(), DmxChannels.Select(c => new CfgDmxChannel {
        Offset = c.Offset, Resolution = c.Resolution, PartName = c.PartName, ChannelType = c.ChannelType, CustomType = c.CustomType
      }).ToArray());
    }

    /// <summary>
    /// Recomputed on each read from GetChannels, including any legacy conversion.
    /// </summary>
    public int ChannelSpan => DmxChannelLayout.Span(GetChannels());

    public event PropertyChangedEventHandler PropertyChanged;

    protected void NotifyPropertyChanged([CallerMemberName] string name = "") {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public string Name {
      get => _name;
      set { if (_name != value) { _name = value; NotifyPropertyChanged(); } }
    }

    public string Title {
      get => _title;
      set { if (_title != value) { _title = value; NotifyPropertyChanged(); } }
    }

    /// <summary>
    /// Shows the title wherever the personality is turned into text.
    /// </summary>
    public override string ToString() => Title;
  }
}
