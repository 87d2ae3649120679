/*
 * Models one channel of a device in the designer: the kind of object it carries, its names, the
 * room object wired to it and, for audio box channels, its audio routing. A filtered
 * ListCollectionView over the room's object list, read through a weak source, offers the objects
 * that fit the channel's resource type and subtype. Assignment keeps ObjectModel.DeviceChannel and
 * AssignedObjectId in step and strips the object from any other channel that holds it. Setters
 * that change the type, light type or smart object type drop an assignment that no longer fits,
 * refresh the filters and rebuild the names. Device Id changes reach UpdateNaming through a weak
 * event handler, and Dispose detaches both the source and the handler.
 */
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcPrimitives.Types;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;

namespace Calvavio.ErcDesigner.DataModels
{
    public class DeviceChannelModel : INotifyPropertyChanged, IDisposable
    {
        private readonly int _id;
        /// <summary>
        /// Stored by reference, not copied, and SetHueResourceType writes its first slot.
        /// </summary>
        private readonly ResourceType[] _capabilities;
        private readonly ListCollectionView _objectCollection;
        /// <summary>
        /// Wraps RoomDirector.Instance.ObjectCollection as the view's source and is disposed in
        /// Dispose.
        /// </summary>
        private readonly WeakObservableListSource _objectSource;
        private readonly DeviceModel _device;
        private string _externalObjectName;
        private string _groupName;
        /// <summary>
        /// Starts at 1, so a channel without an external name is displayed as "1" until another
        /// address is set.
        /// </summary>
        private int _address = 1;
        private int _controllerId;
        private int _variantId;
        private bool _hasAudioOutputSettings;
        private bool _hasAudioInputSettings;
        private LightType _lightType;
        private SmartObjectType _externalObjectType;
        private Guid _hueDeviceId;
        private string _hueDeviceType;
        /// <summary>
        /// Holds either the LightType or the SmartObjectType boxed as Enum, as chosen in
        /// UpdateNaming.
        /// </summary>
        private Enum _subType;
        private string _displayName;
        private string _channelName;
        private string _fullName;
        private ResourceType _resourceType;
        private string _assignedObjectId;
        private bool _disposed;
        private bool _objectAssigned;
        /// <summary>
        /// FillAudioInputDevices edits this collection in place and never replaces it.
        /// </summary>
        private readonly ObservableCollection<string> _audioInputDevices = new ObservableCollection<string>();
        private AudioPlayerConfigModel _audioPlayerConfig;

        public int Id { get { return _id; } }
        public IEnumerable<ResourceType> Capabilities { get { return _capabilities; } }
        public ICollectionView ObjectCollection { get { return _objectCollection; } }
        public DeviceModel Device => _device;

        public ObservableCollection<string> AudioInputDevices => _audioInputDevices;


        public DeviceChannelModel(DeviceModel device, int id, ResourceType[] capabilities)
        {
            _device = device;
            _id = id;
            _capabilities = capabilities;
            _objectSource = new WeakObservableListSource(RoomDirector.Instance.ObjectCollection);
            // The filter reads ResourceType, LightType and ExternalObjectType each time it runs,
            // not when the view is built, so changes to them only appear after a Refresh.
            _objectCollection = new ListCollectionView(_objectSource)
            {
                Filter = (item) =>
                {
                    // An object passes when its type matches the channel's ResourceType and it is
                    // free, already on this channel, or the show-unassigned-only preference is
                    // off. Example: with that preference on, an input wired to another channel is
                    // hidden here, but one wired to this channel stays listed.
                    bool result = item is ObjectModel model
                               && model.ResourceType == ResourceType
                               && (IsUnassigned(model) || model.DeviceChannel == this || !RoomDirector.Instance.Preferences.ShowUnassignedObjectsOnly);

                    if (result)
                    {
                        // Subtypes must match too: smart objects by ExternalObjectType and lights
                        // by LightType.
                        switch (item)
                        {
                            case ExternalObjectModel externalModel:
                                result = externalModel.ObjectType == ExternalObjectType;
                                break;
                            case LightModel lightModel:
                                result = lightModel.LightType == LightType && item is not DmxGroupModel; // Isključi package
                                break;
                        }
                    }
                    return result;
                }
            };

            // The weak subscription lets the device raise PropertyChanged without keeping this
            // channel alive. Only Id changes are handled, because FullName begins with Device.Id.
            WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>.AddHandler(_device, nameof(_device.PropertyChanged), Device_PropertyChanged);
            // Builds the names once so they hold values before any property is set.
            UpdateNaming();
        }

        private static bool IsUnassigned(ObjectModel objectModel)
        {
            return objectModel.DeviceChannel is null;
        }

        private void Device_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(DeviceModel.Id))
            {
                UpdateNaming();
            }
        }

        /// <summary>
        /// Returns false only when an object is assigned and the user cancels. On OK the assignment
        /// is cleared and filters refreshed before true is returned. An unassigned channel returns
        /// true without asking.
        /// </summary>
        internal bool RequestChangeResource()
        {
            if (!string.IsNullOrEmpty(_assignedObjectId))
            {
                var confirm = RadMessageBox.Show("Changing object type will clear the object assignment. Continue?", System.Windows.MessageBoxButton.OKCancel, false);
                if (confirm == System.Windows.MessageBoxResult.OK)
                {
                    ClearObjectAssignment();
                }
                else
                {
                    return false;
                }
            }
            return true;
        }


        /// <summary>
        /// Clears this channel, then refreshes every channel's filter once through RoomDirector.
        /// </summary>
        public void ClearObjectAssignment()
        {
            ClearObjectAssignmentCore();
            RoomDirector.Instance.UpdateChannelFilters();
        }


        // Bez odrzavanja filtera
        private void ClearObjectAssignmentCore()
        {
            // Releases every object pointing at this channel, not only the one named by
            // AssignedObjectId. The loop changes item properties, not the collection itself.
            foreach (var item in RoomDirector.Instance.ObjectCollection.Where(x => x.DeviceChannel == this))
            {
                item.DeviceChannel = null;
            }
            // Also sets ObjectAssigned to false through the AssignedObjectId setter.
            AssignedObjectId = null;
        }

        public void MakeObjectAssignment(ObjectModel objectModel)
        {
            // The method does nothing after Dispose, for objects that fail CanAssign, and when
            // either the object or this channel has left the room's collections.
            if (_disposed)
            {
                return;
            }
            if (!CanAssign(objectModel)
                || !RoomDirector.Instance.ObjectCollection.Contains(objectModel)
                || !RoomDirector.Instance.DeviceViewModel.ChannelCollection.Contains(this))
            {
                return; // Kanal nije više u aktivnoj device-shemi ili object je već izbrisan
            }
            // Read before anything is cleared, because the clears below set
            // objectModel.DeviceChannel to null.
            DeviceChannelModel oldChannel = objectModel.DeviceChannel;
            ClearObjectAssignmentCore(); // Unassign all
            // Collects the other channels that hold the object by reference or by id. Example:
            // object A sits on channel C1 and is now assigned to C2. oldChannel is C1, C2 first
            // drops its own object, and C1 is collected and cleared, which sets A.DeviceChannel to
            // null. A is then placed on C2.
            var unassign = RoomDirector.Instance.DeviceViewModel.ChannelCollection.Where(channel => channel != this && (channel == oldChannel || channel.AssignedObjectId == objectModel.Id)).ToArray();
            foreach (DeviceChannelModel channel in unassign)  // Unassign all from existing channels
            {
                channel.ClearObjectAssignmentCore();
            }
            // Handles an old channel that is not in ChannelCollection, which the query above
            // cannot find.
            if (oldChannel != null && oldChannel != this && !unassign.Contains(oldChannel)) // Unassign previously from old channel as well
            {
                oldChannel.ClearObjectAssignmentCore();
            }

            objectModel.DeviceChannel = this; // Assign the new one
            AssignedObjectId = objectModel.Id;
            // Filters are refreshed once here, after all the Core clears, rather than after each
            // one.
            RoomDirector.Instance.UpdateChannelFilters(); // Assigned / unassigned optimisation
        }

        /// <summary>
        /// Unlike the view's filter, this ignores whether the object is already assigned elsewhere,
        /// so MakeObjectAssignment can move an object from another channel. Null and DMX groups are
        /// refused.
        /// </summary>
        internal bool CanAssign(ObjectModel model)
        {

            return model is not null
                &&  model is not DmxGroupModel // DmxGroup ne može da se assign-uje
                && model.ResourceType == ResourceType
                && (model is not LightModel lightModel || lightModel.LightType == LightType)
                && (model is not ExternalObjectModel externalModel || externalModel.ObjectType == ExternalObjectType);
        }

        /// <summary>
        /// Creates the object through the room view model for the channel's ResourceType, passing
        /// LightType or ExternalObjectType where that type needs a subtype, and assigns it at once.
        /// Any other resource type creates nothing.
        /// </summary>
        public void CreateAndAttachNewObject(string objectId)
        {
            switch (ResourceType)
            {
                case ResourceType.Input:
                    MakeObjectAssignment(RoomDirector.Instance.InputViewModel.NewItem(objectId));
                    break;
                case ResourceType.TextInput:
                    MakeObjectAssignment(RoomDirector.Instance.TextInputViewModel.NewItem(objectId));
                    break;
                case ResourceType.RfidReader:
                    MakeObjectAssignment(RoomDirector.Instance.RfidViewModel.NewItem(objectId));
                    break;
                case ResourceType.Sensor:
                    MakeObjectAssignment(RoomDirector.Instance.SensorViewModel.NewItem(objectId));
                    break;
                case ResourceType.Output:
                    MakeObjectAssignment(RoomDirector.Instance.OutputViewModel.NewItem(objectId));
                    break;
                case ResourceType.Light:
                    MakeObjectAssignment(RoomDirector.Instance.LightViewModel.NewItem(LightType, objectId));
                    break;
                case ResourceType.Actuator:
                    MakeObjectAssignment(RoomDirector.Instance.ControlObjectViewModel.NewItem(objectId));
                    break;
                case ResourceType.SmartObject:
                    MakeObjectAssignment(RoomDirector.Instance.ExternalObjectViewModel.NewItem(ExternalObjectType, objectId));
                    break;
            }
        }

        /// <summary>
        /// Skipped after Dispose, because the view's source has been disposed by then.
        /// </summary>
        internal void RefreshFilter()
        {
            if (!_disposed)
            {
                _objectCollection.Refresh();
            }
        }


        /// <summary>
        /// A second call returns at once. The first call disposes the object source and removes the
        /// device handler.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _objectSource.Dispose();
            WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>.RemoveHandler(_device, nameof(_device.PropertyChanged), Device_PropertyChanged);
        }

        /// <summary>
        /// Names are rebuilt on every set, even when the value is unchanged, as they are for
        /// ExternalObjectName and GroupName.
        /// </summary>
        public int Address
        {
            get { return _address; }
            set { if (value != _address) { _address = value; NotifyPropertyChanged(); } UpdateNaming(); }
        }

        public string ExternalObjectName
        {
            get { return _externalObjectName; }
            set
            {
                if (_externalObjectName != value)
                {
                    _externalObjectName = value;
                    NotifyPropertyChanged();
                }
                UpdateNaming();
            }
        }

        public string GroupName
        {
            get { return _groupName; }
            set
            {
                if (_groupName != value)
                {
                    _groupName = value;
                    NotifyPropertyChanged();
                }
                UpdateNaming();
            }
        }

        public int ControllerId
        {
            get { return _controllerId; }
            set { if (_controllerId != value) { _controllerId = value; NotifyPropertyChanged(); } }
        }

        public int VariantId
        {
            get { return _variantId; }
            set { if (_variantId != value) { _variantId = value; NotifyPropertyChanged(); } }
        }


        /// <summary>
        /// A real change drops the assignment without asking; RequestChangeResource is where the
        /// user is asked. Then it notifies and refreshes all channel filters. The channel's own
        /// filter refresh and the renaming run on every set.
        /// </summary>
        public ResourceType ResourceType
        {
            get { return _resourceType; }
            set
            {
                if (value != _resourceType)
                {
                    _resourceType = value;
                    // Uses the Core method, because UpdateChannelFilters below refreshes all
                    // filters once.
                    if (!string.IsNullOrEmpty(_assignedObjectId))
                    {
                        ClearObjectAssignmentCore();
                    }
                    NotifyPropertyChanged();
                    RoomDirector.Instance.UpdateChannelFilters();
                }
                RefreshFilter();
                UpdateNaming();
            }
        }


        /// <summary>
        /// A Hue channel carries its one resource type as its only capability, so both change together.
        /// </summary>
        internal void SetHueResourceType(ResourceType resourceType)
        {
            // Needs a non-empty capabilities array; an empty one throws IndexOutOfRangeException.
            // The array is the one passed to the constructor, so the change also shows through the
            // caller's reference.
            _capabilities[0] = resourceType;
            ResourceType = resourceType;
        }

        public Enum SubType
        {
            get { return _subType; }
            private set
            {
                // object.Equals compares the boxed enum values, so a light type and a smart object
                // type never count as equal. A plain != on two Enum references would compare
                // identity and report a change every time.
                if (!Equals(_subType, value))
                {
                    _subType = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public string ChannelName
        {
            get { return _channelName; }
            set
            {
                if (_channelName != value)
                {
                    _channelName = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public string DisplayName
        {
            get { return _displayName; }
            set
            {
                if (_displayName != value)
                {
                    _displayName = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public string FullName
        {
            get { return _fullName; }
            set { if (_fullName != value) { _fullName = value; NotifyPropertyChanged(); } }
        }


        public string AssignedObjectId
        {
            get { return _assignedObjectId; }
            set
            {
                if (_assignedObjectId != value)
                {
                    _assignedObjectId = value;
                    NotifyPropertyChanged();
                }
                // Recomputed on every set, where null or empty means no object.
                ObjectAssigned = !string.IsNullOrEmpty(_assignedObjectId);
            }
        }

        public bool ObjectAssigned
        {
            get { return _objectAssigned; }
            set
            {
                if (_objectAssigned != value)
                {
                    _objectAssigned = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public LightType LightType
        {
            get { return _lightType; }
            set
            {
                // Unlike ResourceType, nothing runs here when the value is unchanged.
                if (_lightType != value)
                {
                    _lightType = value;
                    // The assignment is dropped only when the channel carries lights. For other
                    // resource types the light type changes without touching the assignment.
                    if (ResourceType == ResourceType.Light && !string.IsNullOrEmpty(_assignedObjectId))
                    {
                        ClearObjectAssignmentCore();
                    }
                    NotifyPropertyChanged();
                    RefreshFilter();
                    RoomDirector.Instance.UpdateChannelFilters();
                    UpdateNaming();
                }
            }
        }

        public SmartObjectType ExternalObjectType
        {
            get { return _externalObjectType; }
            set
            {
                if (_externalObjectType != value)
                {
                    _externalObjectType = value;
                    // As with LightType, the assignment is dropped only when the channel carries
                    // smart objects.
                    if (ResourceType == ResourceType.SmartObject && !string.IsNullOrEmpty(_assignedObjectId))
                    {
                        ClearObjectAssignmentCore();
                    }
                    NotifyPropertyChanged();
                    RefreshFilter();
                    RoomDirector.Instance.UpdateChannelFilters();
                    UpdateNaming();
                }
            }
        }



        public Guid HueDeviceId { get { return _hueDeviceId; } set { if (_hueDeviceId != value) { _hueDeviceId = value; NotifyPropertyChanged(); } } }

        public string HueDeviceType { get { return _hueDeviceType; } set { if (_hueDeviceType != value) { _hueDeviceType = value; NotifyPropertyChanged(); } } }

        public AudioPlayerConfigModel AudioPlayerConfig { get { return _audioPlayerConfig; } set { if (_audioPlayerConfig != value) { _audioPlayerConfig = value; NotifyPropertyChanged(); } } }

        public bool HasAudioInputSettings { get { return _hasAudioInputSettings; } set { if (_hasAudioInputSettings != value) { _hasAudioInputSettings = value; NotifyPropertyChanged(); } } }

        public bool HasAudioOutputSettings { get { return _hasAudioOutputSettings; } set { if (_hasAudioOutputSettings != value) { _hasAudioOutputSettings = value; NotifyPropertyChanged(); } } }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void UpdateNaming()
        {
            // Any type other than Light or SmartObject gets SmartObjectType.None as its subtype.
            SubType = ResourceType switch
            {
                ResourceType.Light => LightType,
                ResourceType.SmartObject => ExternalObjectType,
                _ => SmartObjectType.None,
            };
            // ChannelName is built in steps, so listeners may see the empty value and the
            // group-only value before the final one.
            ChannelName = string.Empty;
            if (!string.IsNullOrEmpty(GroupName))
            {
                ChannelName = GroupName + ".";
            }
            // Example: GroupName "G", no external name, Address 3 and Device.Id "D1" give
            // DisplayName "3", ChannelName "G.3" and FullName "D1.G.3". With external name "Door"
            // and no group, the three are "Door", "Door" and "D1.Door".
            if (!string.IsNullOrEmpty(ExternalObjectName))
            {
                DisplayName = ExternalObjectName ?? "";
            }
            else
            {
                DisplayName = $"{Address}";
            }
            ChannelName += DisplayName;
            FullName = Device.Id + "." + ChannelName;
            // Output settings apply only to audio box channels carrying an audio player or player
            // package. Input settings apply only to audio box channels carrying an audio input, so
            // at most one of the two flags is true.
            HasAudioOutputSettings = _device.DeviceType == DeviceType.CalvavioAudioBox && _resourceType == ResourceType.SmartObject
                && (_externalObjectType == SmartObjectType.AudioPlayer || _externalObjectType == SmartObjectType.AudioPlayerPackage);
            HasAudioInputSettings = _device.DeviceType == DeviceType.CalvavioAudioBox && _resourceType == ResourceType.SmartObject && _externalObjectType == SmartObjectType.AudioInput;
        }


        /// <summary>
        /// Non-ASIO devices map every card id to null, so all their cards share one settings entry
        /// keyed by null.
        /// </summary>
        private string GetNormalizedAudioCardId(string audioCardId)
        {
            if (!Device.IsAsioAudio)
            {
                return null;
            }
            return audioCardId;
        }

        /// <summary>
        /// Brings AudioPlayerConfig in line with the flags from UpdateNaming. Output channels get
        /// one settings entry per card, with outputs numbered from 1 to that card's count. Input
        /// channels only need a config to exist, and any other channel loses its config.
        /// </summary>
        internal void UpdateAudioOutputs(IEnumerable<AudioSettingsModel> audioSettings)
        {
            if (HasAudioOutputSettings)
            {
                if (AudioPlayerConfig == null)
                {
                    AudioPlayerConfig = new AudioPlayerConfigModel();
                }
                ObservableCollection<AudioOutputSettings> audioOutputSettingsList = AudioPlayerConfig.AudioOutputSettingsList;
                foreach (var audioCard in audioSettings)
                {
                    string normalizedAudioCardId = GetNormalizedAudioCardId(audioCard.AudioCardId);

                    // On a non-ASIO device every card finds the same null-keyed entry, so the card
                    // handled last sets the output count.
                    var settings = audioOutputSettingsList.FirstOrDefault(c => c.AudioCardId == normalizedAudioCardId);
                    if (settings == null)
                    {
                        settings = new AudioOutputSettings() { AudioCardId = normalizedAudioCardId };
                        audioOutputSettingsList.Add(settings);
                    }

                    // Usklati broj izlaza s brojem izlaza na odabranoj zvučnoj kartici
                    ObservableCollection<AudioOutputRoutingModel> outputAssignments = settings.AudioOutputs;
                    int maxOutputIndex = audioCard.AudioOutputCount;

                    // Ukloni viške
                    for (int i = outputAssignments.Count - 1; i >= 0; i--)
                    {
                        // Walks backwards so RemoveAt does not shift entries that are still to be
                        // checked.
                        if (outputAssignments[i].OutputNumber > maxOutputIndex)
                        {
                            outputAssignments.RemoveAt(i);
                        }
                    }

                    // Dodaj manjkajuće
                    for (int outputNumber = 1; outputNumber <= maxOutputIndex; outputNumber++)
                    {
                        // Example: a card with 3 outputs and existing outputs 1, 2 and 5. Output 5
                        // is removed, 3 is added in Direct mode, and the sort below gives 1, 2, 3.
                        if (!outputAssignments.Any(o => o.OutputNumber == outputNumber))
                        {
                            outputAssignments.Add(new AudioOutputRoutingModel { OutputNumber = outputNumber, Mode = AudioRoutingMode.Direct });
                        }
                    }

                    // Dodatno: sortiraj prema OutputNumber
                    var sortedList = outputAssignments.OrderBy(o => o.OutputNumber).ToList();
                    // The list is refilled rather than replaced, so settings.AudioOutputs keeps
                    // the same collection instance.
                    outputAssignments.Clear();
                    foreach (var item in sortedList)
                        outputAssignments.Add(item);
                }
                // Removes entries for cards that are no longer reported; an empty audioSettings
                // removes every entry.
                var allCardIds = audioSettings.Select(s => GetNormalizedAudioCardId(s.AudioCardId)).ToHashSet();
                for (int i = audioOutputSettingsList.Count - 1; i >= 0; i--)
                {
                    if (!allCardIds.Contains(audioOutputSettingsList[i].AudioCardId))
                    {
                        audioOutputSettingsList.RemoveAt(i);
                    }
                }
            }
            else if (HasAudioInputSettings)
            {
                if (AudioPlayerConfig == null)
                {
                    AudioPlayerConfig = new AudioPlayerConfigModel();
                }
            }
            else
            {
                // Channels that need neither kind of setting drop their config entirely, so
                // switching away from an audio type discards its routing.
                AudioPlayerConfig = null;
            }
        }

        public async Task FillAudioInputDevices(DeviceModel model)
        {
            // Returns without a server call when there is no config or no input settings.
            if (_audioPlayerConfig?.AudioInputSettings == null)
            {
                return; 
            }

            AudioInputSettings settings = _audioPlayerConfig.AudioInputSettings;
            try
            {
                (_, _, List<string> inputNames) = await CoreConnection.ConnectionService.Instance.GetAudioCapabilities(model.HardwareId);
                // The stored device id is appended so it stays listed even when the server no
                // longer reports it. Blanks are dropped, and among names that differ only in case
                // the first spelling is kept, so the server's name wins over the stored one.
                List<string> uniqueNames = inputNames
                    .Append(settings.AudioInputDeviceId)
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();


                // Edits the bound collection in place: names missing from the new list are removed
                // first, then new names are appended at the end, so existing items keep their
                // order.
                for (int i = AudioInputDevices.Count - 1; i >= 0; i--)
                {
                    if (!uniqueNames.Contains(AudioInputDevices[i], StringComparer.OrdinalIgnoreCase))
                        AudioInputDevices.RemoveAt(i);
                }
                foreach (var name in uniqueNames)
                {
                    if (!AudioInputDevices.Contains(name, StringComparer.OrdinalIgnoreCase))
                        AudioInputDevices.Add(name);
                }
            }
            catch (Calvavio.ErcBasics.Exceptions.ErcException)
            {
                // An ErcException is reported as a lost server connection. Failures from the
                // server call or the list building happen before the collection is touched, so it
                // keeps its earlier entries.
                RadMessageBox.Show($"There is no connection with the server, can't load audio inputs.", System.Windows.MessageBoxButton.OK, false);
            }
            catch (Exception ex)
            {
                RadMessageBox.Show($"An error occured, can't load audio inputs. Message: {ex.Message}", System.Windows.MessageBoxButton.OK, false);
            }
        }


    }
}
