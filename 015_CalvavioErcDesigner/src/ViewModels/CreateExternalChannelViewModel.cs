/*
 * Backs a dialog for adding an external channel to a device. The user picks a resource type, then
 * a subtype from Items, and a channel name is suggested for that pair. The device type decides
 * which resource types are offered and, for smart objects, which subtypes. SetSubCollection
 * rebuilds Items whenever SelectedResourceType changes, checks the first entry and refreshes the
 * suggestion. Suggestions come from a CreationNameSession and are checked against both the channel
 * names and the external object names of the existing channels.
 */
using Calvavio.ErcBasics.Types;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcDesigner.DataModels;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Calvavio.ErcDesigner.Helpers;

namespace Calvavio.ErcDesigner.ViewModels;

public class CreateExternalChannelViewModel : INotifyPropertyChanged
{
    private readonly Calvavio.ErcPrimitives.Types.DeviceType _deviceType;
    private readonly DeviceChannelModel[] _existingChannels;
    private readonly CreationNameSession _creationNames;
    private CheckItemModel<Enum> _selectedItem;
    private string? _channelName;
    private string? _suggestedName;

    public ResourceType[] ResourceTypes { get; private set; }

    public ObservableCollection<CheckItemModel<Enum>> Items { get; private set; }

    public CheckItemModel<Enum> SelectedItem
    {
        get { return _selectedItem; }
        set
        {
            // Assigning the current item returns early, with no new suggestion and no
            // notification.
            if (_selectedItem == value)
            {
                return;
            }
            _selectedItem = value;
            SuggestName();
            NotifyPropertyChanged();
        }
    }

    public string? ChannelName
    {
        get => _channelName;
        set
        {
            _channelName = value;
            NotifyPropertyChanged();
        }
    }

    /// <summary>
    /// The key joins resource type and subtype, e.g. "Channel:SmartObject:Relay". With no subtype
    /// selected it ends in a colon.
    /// </summary>
    private string NamingType => $"Channel:{SelectedResourceType}:{SelectedItem?.Item}";

    private void SuggestName()
    {
        // Only a null name, or one still equal to the last suggestion, is replaced, so a name the
        // user typed is kept.
        var takeSuggestion = ChannelName == null || ChannelName == _suggestedName;
        // The base name is the subtype's name, or the resource type's name when no subtype is
        // selected. The Actuator resource type has no subtypes and uses "PositionControl" instead.
        _suggestedName = _creationNames.Suggest(
            NamingType,
            (SelectedItem?.Item ?? SelectedResourceType) is ResourceType type && type == ResourceType.Actuator
                ? "PositionControl"
                : (SelectedItem?.Item ?? SelectedResourceType).ToString(),
            ChannelNameExists);
        if (takeSuggestion)
        {
            ChannelName = _suggestedName;
        }
    }

    public bool ChannelNameExists(string name)
    {
        // A name counts as taken if it matches either the channel name or the external object name
        // of any existing channel.
        return _existingChannels.Any(channel => channel.ChannelName == name || channel.ExternalObjectName == name);
    }

    internal void RememberCreatedChannelName(string name)
    {
        // Stores the name under the current key, so the selection at call time decides where it is
        // recorded.
        _creationNames.Remember(NamingType, name);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public CreateExternalChannelViewModel(Calvavio.ErcPrimitives.Types.DeviceType deviceType, DeviceChannelModel[] existingChannels)
        : this(deviceType, existingChannels, RoomDirector.Instance.CreationNames)
    {
    }

    /// <summary>
    /// The public constructor passes the room's shared session here.
    /// </summary>
    internal CreateExternalChannelViewModel(Calvavio.ErcPrimitives.Types.DeviceType deviceType, DeviceChannelModel[] existingChannels, CreationNameSession creationNames)
    {
        _deviceType = deviceType;
        _existingChannels = existingChannels;
        _creationNames = creationNames;

        // Audio boxes offer only smart objects, and MQTT devices get everything except Light and
        // DmxChannel. Every other device type gets the full list.
        if (_deviceType == Calvavio.ErcPrimitives.Types.DeviceType.CalvavioAudioBox)
        {
            ResourceTypes = new[]
            {
                ResourceType.SmartObject
            };
        }
        else if (_deviceType == Calvavio.ErcPrimitives.Types.DeviceType.MqttDevice)
        {
            ResourceTypes = new[]
            {
                ResourceType.SmartObject,
                ResourceType.Stream,
                ResourceType.Actuator,
                ResourceType.DigitalIO,
                ResourceType.Input,
                ResourceType.Output,
            };
        }
        else
        {
            ResourceTypes = new[]
            {
                ResourceType.SmartObject,
                ResourceType.Stream,
                ResourceType.Actuator,
                ResourceType.Light,
                ResourceType.DigitalIO,
                ResourceType.Input,
                ResourceType.Output,
                ResourceType.DmxChannel,
            };
        }
        // Written to the field directly because the setter would call SetSubCollection before
        // Items exists. SetSubCollection runs explicitly once Items is created.
        _selectedResourceType = ResourceType.SmartObject;
        Items = new ObservableCollection<CheckItemModel<Enum>>();
        SetSubCollection();
    }

    public ResourceType _selectedResourceType;
    public ResourceType SelectedResourceType
    {
        get => _selectedResourceType;
        set
        {
            if (_selectedResourceType != value)
            {
                _selectedResourceType = value;
                NotifyPropertyChanged();
                SetSubCollection();
            }
        }
    }

    public void SetSubCollection()
    {
        // Only Light and SmartObject have subtypes. For any other resource type Items stays empty
        // and SelectedItem becomes null.
        Items.Clear();
        // HintViewer is left out of every smart-object list once any existing channel has that
        // type, so only one can be added this way.
        bool hintViewerExists = _existingChannels.Any(x => x.ExternalObjectType == SmartObjectType.HintViewer);
        switch (SelectedResourceType)
        {

            case ResourceType.Light:
                // None and Vibrant are excluded from the light subtypes.
                Items.AddRange(Enum.GetValues(typeof(LightType))
                    .Cast<LightType>()
                    .Where(x => x != LightType.None && x != LightType.Vibrant)
                    .Select(x => new CheckItemModel<Enum>(x)));
                break;
            case ResourceType.SmartObject:
                if (_deviceType == Calvavio.ErcPrimitives.Types.DeviceType.MqttDevice)
                {
                    SmartObjectType[] types = [
                        SmartObjectType.HintViewer,
                        SmartObjectType.Relay,
                        SmartObjectType.Gpio,
                        SmartObjectType.TimeViewer,
                        SmartObjectType.SceneSelector,
                        SmartObjectType.LabelControl];
                    Items.AddRange(types
                        .Where(x => x != SmartObjectType.HintViewer || !hintViewerExists)
                        .Select(x => new CheckItemModel<Enum>(x)));
                }
                else if (_deviceType == Calvavio.ErcPrimitives.Types.DeviceType.CalvavioAudioBox)
                {
                    Items.Add(new CheckItemModel<Enum>(SmartObjectType.Relay));
                    Items.Add(new CheckItemModel<Enum>(SmartObjectType.Schedule));
                    if (!hintViewerExists)
                        Items.Add(new CheckItemModel<Enum>(SmartObjectType.HintViewer));
                }
                else
                {
                    // Other devices get every smart object type except None, Schedule and
                    // CounterModel.
                    Items.AddRange(Enum.GetValues(typeof(SmartObjectType))
                        .Cast<SmartObjectType>()
                        .Where(x => x != SmartObjectType.None
                            && x != SmartObjectType.Schedule
                            && x != SmartObjectType.CounterModel
                            && (x != SmartObjectType.HintViewer || !hintViewerExists))
                        .Select(x => new CheckItemModel<Enum>(x)));
                }
                break;
        }
        // Setting SelectedItem suggests a name only if the item changed. The call below covers the
        // case where it did not, e.g. null to null between two resource types without subtypes,
        // where the key still changed.
        SelectedItem = Items.FirstOrDefault();
        if (SelectedItem is not null)
            SelectedItem.IsChecked = true;
        SuggestName();
    }
}
