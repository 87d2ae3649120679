/*
 * Describes one named part of a DMX personality by resource type, light type and output mode. Any
 * change to those three rebuilds CombinedType, a key whose form depends on the resource type.
 * UpdateAssignedChannels receives the personality's channels from outside and keeps those whose
 * PartName equals this part's name. It then writes their one-based addresses into AssignedChannels
 * as readable text shaped by the resource and light type.
 */
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcBasicsUi.Helpers;

namespace Calvavio.ErcDesigner.DataModels
{
    public class DmxPart : INotifyPropertyChanged
    {
        private string _name;
        private ResourceType _resourceType;
        private LightType _lightType;
        private DmxOutputMode _outputMode;
        private string _combinedType;
        private string _assignedChannels;


        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public string Name
        {
            get { return _name; }
            set
            {
                if (value != _name)
                {
                    _name = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Changing any of these three re-runs UpdateCombinedType with the current values of the
        /// other two.
        /// </summary>
        public ResourceType ResourceType
        {
            get { return _resourceType; }
            set
            {
                if (value != _resourceType)
                {
                    _resourceType = value;
                    NotifyPropertyChanged();
                    UpdateCombinedType();
                }
            }
        }

        public LightType LightType
        {
            get { return _lightType; }
            set
            {
                if (value != _lightType)
                {
                    _lightType = value;
                    NotifyPropertyChanged();
                    UpdateCombinedType();
                }
            }
        }

        public DmxOutputMode OutputMode
        {
            get { return _outputMode; }
            set
            {
                if (value != _outputMode)
                {
                    _outputMode = value;
                    NotifyPropertyChanged();
                    UpdateCombinedType();
                }
            }
        }

        /// <summary>
        /// Has a public setter, so a value written from outside stays until one of the three source
        /// properties changes.
        /// </summary>
        public string CombinedType
        {
            get { return _combinedType; }
            set
            {
                if (value != _combinedType)
                {
                    _combinedType = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Filled by UpdateAssignedChannels and holds the last computed text until that method runs
        /// again.
        /// </summary>
        public string AssignedChannels
        {
            get { return _assignedChannels; }
            set
            {
                if (value != _assignedChannels)
                {
                    _assignedChannels = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Light with Rgb gives "Light.Rgb" and DmxChannel gives "DmxChannel." plus the output
        /// mode; any other resource type gives only the name from NameHelper and ignores light type
        /// and output mode.
        /// </summary>
        private void UpdateCombinedType()
        {
            switch (ResourceType)
            {
                case ResourceType.Light:
                    CombinedType = $"{ResourceType}.{LightType}";
                    break;
                case ResourceType.DmxChannel:
                    CombinedType = $"{ResourceType}.{OutputMode}";
                    break;
                default:
                    CombinedType = NameHelper.GetEnumName(ResourceType);
                    break;
            }
        }

        internal void UpdateAssignedChannels(System.Collections.Generic.IEnumerable<DmxChannel> dmxChannels)
        {
            // A part with a null or empty name matches no channel, so every required address shows
            // "?".
            DmxChannel[] myChannels = dmxChannels.Where(x => !string.IsNullOrEmpty(_name) && x.PartName == _name).ToArray();

            // Returns the address of the first channel of the given type; a missing required type
            // shows "?", and a missing optional one shows "optional".
            string ChannelAddress(DmxChannelType type, bool optional = false)
            {
                DmxChannel channel = myChannels.FirstOrDefault(ch => ch.ChannelType == type);
                if (channel != null)
                    return channel.Address.ToString();
                else
                {
                    if (!optional)
                        return "?";
                    else
                        return "optional";
                }
            }

            // Uses the first matching channel in input order, whatever its type, or "?" when the
            // part has no channels.
            string StaticChannelAddress()
            {
                return myChannels.Any() ? myChannels.First().Address.ToString() : "?";
            }

            // Resource and light types not listed below leave AssignedChannels as it was.
            switch (ResourceType)
            {
                case ResourceType.DmxChannel:
                case ResourceType.DmxFixture:
                    AssignedChannels = $"Channel={StaticChannelAddress()}";
                    break;
                case ResourceType.Light:
                    switch (_lightType)
                    {
                        // For example, Red, Green and Blue at offsets 0, 1 and 2 with no dimmer
                        // give "Red=1, Green=2, Blue=3, Dimmer=optional".
                        case LightType.Rgb:
                            AssignedChannels = $"Red={ChannelAddress(DmxChannelType.Red)}, Green={ChannelAddress(DmxChannelType.Green)}, " +
                                               $"Blue={ChannelAddress(DmxChannelType.Blue)}, Dimmer={ChannelAddress(DmxChannelType.Dimmer, optional:true)}";
                            break;
                        case LightType.RgbW:
                            AssignedChannels = $"Red={ChannelAddress(DmxChannelType.Red)}, Green={ChannelAddress(DmxChannelType.Green)}, " +
                                               $"Blue={ChannelAddress(DmxChannelType.Blue)}, White={ChannelAddress(DmxChannelType.White)}, " +
                                               $"Dimmer={ChannelAddress(DmxChannelType.Dimmer, optional: true)}";
                            break;
                        // A single-color light is reported by its first channel rather than by a
                        // channel type.
                        case LightType.SingleColor:
                            AssignedChannels = $"Channel={StaticChannelAddress()}";
                            break;
                        case LightType.Cct:
                            AssignedChannels = $"ColdWhite={ChannelAddress(DmxChannelType.ColdWhite)}, " +
                                               $"WarmWhite={ChannelAddress(DmxChannelType.WarmWhite)}, " +
                                               $"Dimmer={ChannelAddress(DmxChannelType.Dimmer, optional: true)}";
                            break;
                        case LightType.RgbCct:
                            AssignedChannels = $"Red={ChannelAddress(DmxChannelType.Red)}, Green={ChannelAddress(DmxChannelType.Green)}, " +
                                               $"Blue={ChannelAddress(DmxChannelType.Blue)}, ColdWhite={ChannelAddress(DmxChannelType.ColdWhite)}, " +
                                               $"WarmWhite={ChannelAddress(DmxChannelType.WarmWhite)}, Dimmer={ChannelAddress(DmxChannelType.Dimmer, optional:true)}";
                            break;
                        // Only this light type requires the Dimmer channel, so its absence shows
                        // "?" instead of "optional".
                        case LightType.Dimmer:
                            AssignedChannels = $"Dimmer={ChannelAddress(DmxChannelType.Dimmer)}";
                            break;
                        default:
                            break;
                    }
                    break;
                default:
                    break;
            }
        }
    }
}
