/*
 * Holds a DMX fixture's name, type label, channel definitions, DMX channel number, channel span
 * and overlap flag, raising change notices for bindings; the constructor seeds the label and
 * definitions from an optional personality.
 */
using Calvavio.ErcBasics.Config;
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Calvavio.ErcDesigner.DataModels {
  public class DmxFixtureModel : INotifyPropertyChanged {
    private CfgDmxChannelDefinition[] _channels;
    private string _typeLabel;

    public CfgDmxChannelDefinition[] Channels {
      get => _channels;
      // Unlike the other setters, Channels and TypeLabel raise a notice even when the value is
      // unchanged.
      set { _channels = value; NotifyPropertyChanged(); }
    }

    public string TypeLabel {
      get => _typeLabel;
      set { _typeLabel = value; NotifyPropertyChanged(); }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "") {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public DmxFixtureModel(string typeLabel, DmxPersonality personality = null) {
      _channels = Array.Empty<CfgDmxChannelDefinition>();
      // The personality's title takes precedence over the passed label when a personality is given
      // and its title is not null.
      TypeLabel = personality?.Title ?? typeLabel;
      // Each definition goes through Copy(), so this fixture holds its own instances; a missing
      // personality or a null channel list yields an empty array.
      Channels = personality?.GetChannels()?.Select(c => c.Copy()).ToArray()
                 ?? Array.Empty<CfgDmxChannelDefinition>();
    }
    public string _name;
    public int _dmxChannel;
    public int _channelSpan;
    public bool _hasOverlap;

    public string Name {
      get => _name;
      set { if (_name != value) { _name = value; NotifyPropertyChanged(); } }
    }

    public int DmxChannel {
      get => _dmxChannel;
      set { if (value != _dmxChannel) { _dmxChannel = value; NotifyPropertyChanged(); } }
    }

    public int ChannelSpan {
      get => _channelSpan;
      set { if (value != _channelSpan) { _channelSpan = value; NotifyPropertyChanged(); } }
    }

    public bool HasOverlap {
      get => _hasOverlap;
      set { if (value != _hasOverlap) { _hasOverlap = value; NotifyPropertyChanged(); } }
    }
  }
}
