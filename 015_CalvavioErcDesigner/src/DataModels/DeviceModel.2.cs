/*
 * Models one configured device in the designer. It holds the device's address, its hardware
 * assignment and its sub-device lists, and it exposes a filtered view over a shared channel
 * collection. The view shows only this device's channels and can be narrowed to the selected pod,
 * fixture or Modbus device. Address and hardware setters rebuild the overview text, and hardware
 * changes feed UpdateState, which derives a discovery state from the assignment, the hub
 * connection and the test mode. The constructor subscribes to the shared connection model so that
 * this state is recomputed whenever the model changes. Other methods import bridge lights and
 * groups as channels with per-item confirmation, test Hue and Modbus connections, prepare
 * per-device web player files, flag overlapping DMX fixtures and normalize audio settings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using Calvavio.ErcCoreWebClient;
using Calvavio.ErcDesigner.CoreConnection;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcDesigner.Services;
using Calvavio.ErcDesigner.EditorDialogs;
using Calvavio.ErcDesigner.Types;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcPrimitives.Types;

namespace Calvavio.ErcDesigner.DataModels
{
    /// <summary>
    /// Dispose releases the channel source and detaches the handlers registered on the connection
    /// model and on the current hardware info.
    /// </summary>
    public class DeviceModel : ObjectModel, IDisposable
    {        
        private readonly ObservableCollection<DeviceNodeModel> _nodeList = new();
        private readonly ObservableCollection<DmxFixtureModel> _fixtureList = new();
        private readonly ObservableCollection<ModbusDeviceModel> _modbusDeviceList = new();
        private readonly ObservableCollection<AudioSettingsModel> _audioSettingsList = new();
        private readonly DeviceType _deviceType;
        private readonly string _profileName;
        private readonly ICollectionView _channelCollectionView;
        /// <summary>
        /// Wraps the channel collection passed to the constructor; the collection view is built on
        /// this source, and Dispose disposes it.
        /// </summary>
        private readonly Helpers.WeakObservableListSource _channelSource;
        /// <summary>
        /// Set once by Dispose; afterwards UpdateHardwareInfo returns without doing anything.
        /// </summary>
        private bool _disposed;
        private readonly bool _isAsioAudio;
        private DeviceChannelModel _selectedChannel;
        private DeviceNodeModel _selectedNode;
        private DmxFixtureModel _selectedFixture;
        private ModbusDeviceModel _selectedModbusDevice;
        private bool _filterChannelsBySelectedSubDevice;
        private string _ipAddress;
        private int _port;
        private string _serialPort;
        private string _hardwareId;
        private bool _hardwareAssigned;
        private DiscoveryState _boxDiscoveryState;
        private string _hueApiKey;
        private BoxInfoModel _hardwareInfo;
        private DeviceConnectionState _connectionState;
        private string _audioSettingsOverview;
        private string _overview;
        private string _assignmentText;
        private bool _ipAddressApplicable;
        private bool _unitApplicable;
        private string _unitAttributeName;
        private string _customizableFilesDirName;
        /// <summary>
        /// Starts as an empty array so bindings never see null; ImportHueAsync replaces it with the
        /// scenes read from the bridge.
        /// </summary>
        private HueSceneModel[] _hueScenes = [];

        public override ResourceType ResourceType => ResourceType.Device;
        public DeviceType DeviceType => _deviceType;
        public bool IsAsioAudio => _isAsioAudio;
        public string ProfileName => _profileName;
        public ICollectionView Channels => _channelCollectionView;
        public static PreferencesViewModel Preferences => RoomDirector.Instance.Preferences;
        public static bool CanHaveChannels => true;
        public bool IsBox => DeviceTypeHelper.IsBox(_deviceType);
        /// <summary>
        /// True only for LedPod or LedPodStudio whose box reports interface version 3 or higher;
        /// missing hardware info counts as version 0. Because the value is computed, change
        /// notifications for it are raised by hand when HardwareInfo or one of its properties
        /// changes.
        /// </summary>
        public bool CanSetFixedIpAddress => (_deviceType == DeviceType.LedPod || _deviceType == DeviceType.LedPodStudio) && (_hardwareInfo?.BoxInterfaceVersion ?? 0) >= 3;
        public bool CanAutoDetect => IsBox || _deviceType == DeviceType.Bridge;
        public bool ExternalObjectApplicable => _deviceType == DeviceType.Hue || _deviceType == DeviceType.WebImage
            || _deviceType == DeviceType.WebAudio || _deviceType == DeviceType.AudioPlayer || _deviceType == DeviceType.WebPlayer || _deviceType == DeviceType.Mqtt;
        public bool IsWebPlayer => _deviceType == DeviceType.WebAudio || _deviceType == DeviceType.WebPlayer;
        public bool DmxApplicable => _deviceType == DeviceType.OtfDmx || _deviceType == DeviceType.LedPodStudio;
        public bool ModbusApplicable => _deviceType == DeviceType.Modbus;
        public bool MqttApplicable => _deviceType == DeviceType.Mqtt;
        /// <summary>
        /// Types with sub-devices are the DMX types, Modbus and LedPod; for these,
        /// FilterChannelsBySelectedSubDevice and SelectedSubDeviceName are meaningful.
        /// </summary>
        public bool HasSubDevices => DmxApplicable || ModbusApplicable || _deviceType == DeviceType.LedPod;
        public string ChannelFilterText => _deviceType switch
        {
            DeviceType.LedPod => "Show channels for selected pod only",
            DeviceType.Modbus => "Show channels for selected Modbus device only",
            _ => "Show channels for selected fixture only",
        };
        public bool CanAddChannels => ExternalObjectApplicable;
        public bool SubTypeApplicable => _deviceType == DeviceType.Bridge || ExternalObjectApplicable || DmxApplicable || _deviceType == DeviceType.LedPod;
        /// <summary>
        /// False for Bridge, for the external-object types and for the DMX types; LedPod, for
        /// example, has both a sub type and an address.
        /// </summary>
        public bool AddressApplicable => !(_deviceType == DeviceType.Bridge || ExternalObjectApplicable || DmxApplicable);
        /// <summary>
        /// The two audio flags never hold together for AudioPlayer because they split on
        /// _isAsioAudio; WebAudio always uses standard settings.
        /// </summary>
        public bool HasStandardAudioSettings => _deviceType == DeviceType.WebAudio || (_deviceType == DeviceType.AudioPlayer && !_isAsioAudio);
        public bool HasAsioAudioSettings => _deviceType == DeviceType.AudioPlayer && _isAsioAudio;
        public ObservableCollection<DeviceNodeModel> NodeList => _nodeList;
        public ObservableCollection<DmxFixtureModel> FixtureList => _fixtureList;
        public ObservableCollection<ModbusDeviceModel> ModbusDeviceList => _modbusDeviceList;
        public ObservableCollection<AudioSettingsModel> AudioSettingsList => _audioSettingsList;
        /// <summary>
        /// Builds a new array on every read; UpdateAudioSettings raises a change for it so bindings
        /// re-read it.
        /// </summary>
        public AudioSettingsModel[] EnabledAudioSettings => _audioSettingsList.Where(s => s.Enabled).ToArray();
        public static ConnectionModel ConnectionModel => ConnectionService.Instance.ConnectionModel;
        public override bool HasInteractionState => false;
        /// <summary>
        /// A null profileName falls back to the profile registered for the device type, and it
        /// stays null if there is none. Modbus and MQTT get their standard default ports (502 and
        /// 1883), and MQTT also gets localhost. All other types start with port 0 and no IP
        /// address.
        /// </summary>
        public DeviceModel(string profileName, DeviceType deviceType, ObservableCollection<DeviceChannelModel> channels, bool audioIsAsio)
        {
            _deviceType = deviceType;
            _profileName = profileName ?? ProfileManager.Instance.GetDeviceProfile(deviceType)?.ProfileName;
            _isAsioAudio = audioIsAsio;
            if (_deviceType == DeviceType.Modbus)
            {
                _port = 502;
            }
            else if (_deviceType == DeviceType.Mqtt)
            {
                _port = 1883;
                _ipAddress = "localhost";
            }
            _channelSource = new WeakObservableListSource(channels);
            // The filter lets only this device's channels through, optionally narrowed to the
            // selected sub-device. It is re-evaluated only when RefreshChannelFilter runs, not
            // when the filter's inputs change.
            _channelCollectionView = new ListCollectionView(_channelSource)
            {
                Filter = item => IncludesChannel(item as DeviceChannelModel),
            };
            EnableAttributes();
            // UpdateOverview derives HardwareAssigned from _hardwareId, which is still null here,
            // so the device starts unassigned, and UpdateState then sets the discovery state to
            // Unassigned.
            UpdateOverview();
            UpdateState();
            // Registered through a weak event manager on the shared connection model; any property
            // change there reruns UpdateState for this device.
            WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>.AddHandler(ConnectionService.Instance.ConnectionModel, nameof(INotifyPropertyChanged.PropertyChanged), ConnectionModel_PropertyChanged);
        }

        private void ConnectionModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            UpdateState();
        }

        /// <summary>
        /// The overview text contains the name, so changing the Id rebuilds it.
        /// </summary>
        public override string Id
        {
            get { return base.Id; }
            set
            {
                base.Id = value;
                UpdateOverview();
            }
        }
        /// <summary>
        /// This setter and the similar ones below act only when the value differs, so assigning the
        /// same value raises no notification and does no rebuild.
        /// </summary>
        public string IpAddress
        {
            get => _ipAddress;
            set
            {
                if (value != _ipAddress)
                {
                    _ipAddress = value;
                    NotifyPropertyChanged(nameof(IpAddress));
                    UpdateOverview();
                }
            }
        }
        public int Port
        {
            get => _port;
            set
            {
                if (value != _port)
                {
                    _port = value;
                    NotifyPropertyChanged(nameof(Port));
                    UpdateOverview();
                }
            }
        }
        public string SerialPort
        {
            get => _serialPort;
            set
            {
                if (value != _serialPort)
                {
                    _serialPort = value;
                    NotifyPropertyChanged(nameof(SerialPort));
                    UpdateOverview();
                }
            }
        }
        /// <summary>
        /// UpdateHardwareInfo runs first and looks up box info for the new id. UpdateOverview then
        /// recomputes HardwareAssigned from the id, and that setter reruns UpdateState if the
        /// assignment flipped.
        /// </summary>
        public string HardwareId
        {
            get => _hardwareId;
            set
            {
                if (value != _hardwareId)
                {
                    _hardwareId = value;
                    NotifyPropertyChanged(nameof(HardwareId));
                    UpdateHardwareInfo();
                    UpdateOverview();
                }
            }
        }
        public string HueApiKey
        {
            get => _hueApiKey;
            set
            {
                if (value != _hueApiKey)
                {
                    _hueApiKey = value;
                    NotifyPropertyChanged(nameof(HueApiKey));
                    UpdateOverview();
                }
            }
        }
        /// <summary>
        /// The setter calls UpdateOverview, which assigns HardwareAssigned again. The second
        /// assignment equals the stored value, so the re-entrant call stops there.
        /// </summary>
        public bool HardwareAssigned
        {
            get => _hardwareAssigned;
            set
            {
                if (value != _hardwareAssigned)
                {
                    _hardwareAssigned = value;
                    NotifyPropertyChanged(nameof(HardwareAssigned));
                    UpdateState();
                    UpdateOverview();
                }
            }
        }
        /// <summary>
        /// Also raises CanSetFixedIpAddress because that property reads BoxInterfaceVersion from
        /// this object.
        /// </summary>
        public BoxInfoModel HardwareInfo
        {
            get => _hardwareInfo;
            set
            {
                if (value != _hardwareInfo)
                {
                    _hardwareInfo = value;
                    NotifyPropertyChanged(nameof(HardwareInfo));
                    NotifyPropertyChanged(nameof(CanSetFixedIpAddress));
                    UpdateState();
                    UpdateOverview();
                }
            }
        }
        public DiscoveryState BoxDiscoveryState
        {
            get => _boxDiscoveryState;
            set
            {
                if (value != _boxDiscoveryState)
                {
                    _boxDiscoveryState = value;
                    NotifyPropertyChanged(nameof(BoxDiscoveryState));
                }
            }
        }
        public string Overview
        {
            get => _overview;
            set
            {
                if (_overview != value)
                {
                    _overview = value;
                    NotifyPropertyChanged(nameof(Overview));
                }
            }
        }
        public string AssignmentText
        {
            get => _assignmentText;
            set
            {
                if (_assignmentText != value)
                {
                    _assignmentText = value;
                    NotifyPropertyChanged(nameof(AssignmentText));
                }
            }
        }
        public bool IpAddressApplicable
        {
            get => _ipAddressApplicable;
            set
            {
                if (value != _ipAddressApplicable)
                {
                    _ipAddressApplicable = value;
                    NotifyPropertyChanged(nameof(IpAddressApplicable));
                }
            }
        }
        public bool UnitApplicable
        {
            get => _unitApplicable;
            set
            {
                if (value != _unitApplicable)
                {
                    _unitApplicable = value;
                    NotifyPropertyChanged(nameof(UnitApplicable));
                }
            }
        }
        public string UnitAttributeName
        {
            get => _unitAttributeName;
            set
            {
                if (value != _unitAttributeName)
                {
                    _unitAttributeName = value;
                    NotifyPropertyChanged(nameof(UnitAttributeName));
                }
            }
        }

        public string CustomizableFilesDirName
        {
            get => _customizableFilesDirName;
            set
            {
                if (value != _customizableFilesDirName)
                {
                    _customizableFilesDirName = value;
                    NotifyPropertyChanged(nameof(CustomizableFilesDirName));
                }
            }
        }

        public DeviceConnectionState ConnectionState
        {
            get => _connectionState;
            set
            {
                if (value != _connectionState)
                {
                    _connectionState = value;
                    NotifyPropertyChanged(nameof(ConnectionState));
                }
            }
        }
        /// <summary>
        /// UpdateFilters runs even when the same channel is assigned again, so reselecting a
        /// channel refreshes its filter.
        /// </summary>
        public DeviceChannelModel SelectedChannel
        {
            get => _selectedChannel;
            set
            {
                if (value != _selectedChannel)
                {
                    _selectedChannel = value;
                    NotifyPropertyChanged(nameof(SelectedChannel));
                }
                UpdateFilters();
            }
        }
        /// <summary>
        /// Asks the selected channel to refresh its own filter; nothing happens when no channel is
        /// selected.
        /// </summary>
        public void UpdateFilters()
        {
            _selectedChannel?.RefreshFilter();
        }
        /// <summary>
        /// SelectedSubDeviceName is raised and the channel view refreshed because IncludesChannel
        /// filters on that name. The same pattern applies to SelectedFixture and
        /// SelectedModbusDevice.
        /// </summary>
        public DeviceNodeModel SelectedNode
        {
            get => _selectedNode;
            set
            {
                if (value != _selectedNode)
                {
                    _selectedNode = value;
                    NotifyPropertyChanged(nameof(SelectedNode));
                    NotifyPropertyChanged(nameof(SelectedSubDeviceName));
                    RefreshChannelFilter();
                }
            }
        }
        public DmxFixtureModel SelectedFixture
        {
            get => _selectedFixture;
            set
            {
                if (value != _selectedFixture)
                {
                    _selectedFixture = value;
                    NotifyPropertyChanged(nameof(SelectedFixture));
                    NotifyPropertyChanged(nameof(SelectedSubDeviceName));
                    RefreshChannelFilter();
                }
            }
        }

        public ModbusDeviceModel SelectedModbusDevice
        {
            get => _selectedModbusDevice;
            set
            {
                if (value != _selectedModbusDevice)
                {
                    _selectedModbusDevice = value;
                    NotifyPropertyChanged(nameof(SelectedModbusDevice));
                    NotifyPropertyChanged(nameof(SelectedSubDeviceName));
                    RefreshChannelFilter();
                }
            }
        }
        /// <summary>
        /// The device type picks the source. DMX types use the fixture name, Modbus uses the Modbus
        /// device name, and all other types use the node name. For example, a LedPodStudio with
        /// fixture "Wash1" selected yields "Wash1" even if a node is also selected.
        /// </summary>
        public string SelectedSubDeviceName => DmxApplicable
            ? SelectedFixture?.Name
            : (ModbusApplicable
                ? SelectedModbusDevice?.Name
                : SelectedNode?.NodeName);

        public bool FilterChannelsBySelectedSubDevice
        {
            get => _filterChannelsBySelectedSubDevice;
            set
            {
                if (value != _filterChannelsBySelectedSubDevice)
                {
                    _filterChannelsBySelectedSubDevice = value;
                    NotifyPropertyChanged(nameof(FilterChannelsBySelectedSubDevice));
                    RefreshChannelFilter();
                }
            }
        }
        /// <summary>
        /// Refresh reapplies IncludesChannel to every item in the shared source; it is needed after
        /// any change to the selection or the filter flag, because the view cannot observe those
        /// inputs.
        /// </summary>
        public void RefreshChannelFilter()
        {
            _channelCollectionView.Refresh();
        }
        /// <summary>
        /// A null channel or one owned by another device is always excluded. When filtering is off
        /// or no sub-device name is available, all of this device's channels pass. Otherwise
        /// GroupName must match the name exactly and case-sensitively. For example, with
        /// SelectedNode "Pod2", a channel grouped "pod2" is hidden.
        /// </summary>
        internal bool IncludesChannel(DeviceChannelModel channel)
        {
            if (channel?.Device != this)
            {
                return false;
            }
            string subDeviceName = SelectedSubDeviceName;
            return !FilterChannelsBySelectedSubDevice
                || string.IsNullOrEmpty(subDeviceName)
                || string.Equals(channel.GroupName, subDeviceName, StringComparison.Ordinal);
        }

        public HueSceneModel[] HueScenes
        {
            get => _hueScenes;
            set
            {
                if (value != _hueScenes)
                {
                    _hueScenes = value;
                    NotifyPropertyChanged(nameof(HueScenes));
                }
            }
        }
        public string AudioSettingsOverview
        {
            get => _audioSettingsOverview;
            set
            {
                if (value != _audioSettingsOverview)
                {
                    _audioSettingsOverview = value;
                    NotifyPropertyChanged(nameof(AudioSettingsOverview));
                }
            }
        }

        /// <summary>
        /// Only Modbus devices show an IP address field here, and the unit attribute is switched
        /// off for every type.
        /// </summary>
        public void EnableAttributes()
        {
            IpAddressApplicable = _deviceType == DeviceType.Modbus;
            UnitApplicable = false;
        }

        /// <summary>
        /// Overview becomes two lines, for example "Type: &lt;profile&gt;\nName: &lt;id&gt;".
        /// AssignmentText is written only for boxes and bridges; other types keep their previous
        /// text.
        /// </summary>
        public void UpdateOverview()
        {
            StringBuilder overviewText = new StringBuilder();

            overviewText.Append($"Type: {ProfileName}");
            overviewText.Append($"\nName: {Id}");
            Overview = overviewText.ToString();

            // Any non-empty hardware id counts as assigned; changing the flag here triggers
            // UpdateState and a nested UpdateOverview through the setter.
            HardwareAssigned = string.IsNullOrEmpty(_hardwareId) ? false : true;
            string assignedState = HardwareAssigned ? "yes" : "no";
            if (IsBox)
            {
                // Reads the current BoxDiscoveryState, so the text reflects the last UpdateState
                // run. The "not found" text appears only when discovery failed outside
                // LiveOperational test mode, where the state can actually be checked.
                if (BoxDiscoveryState == DiscoveryState.NotDiscovered
                    && ConnectionService.Instance.ConnectionModel.TestMode != TestMode.LiveOperational)
                {
                    AssignmentText = "Box is assigned but not found.";
                }
                else
                {
                    AssignmentText = $"Box is assigned: {assignedState}";
                }
            }
            else if (DeviceType == DeviceType.Bridge)
            {
                AssignmentText = $"Bridge is assigned: {assignedState}";
            }
        }
        /// <summary>
        /// For boxes, it picks the first connection-model BoxInfo whose BoxId equals the hardware
        /// id, or null if none matches. When the match changes, the property-change handler moves
        /// from the old object to the new one, so only the current info drives updates. Non-box
        /// devices keep their hardware info and only rerun UpdateState.
        /// </summary>
        public void UpdateHardwareInfo()
        {
            if (_disposed)
            {
                return;
            }
            if (IsBox)
            {
                BoxInfoModel hardwareInfo = ConnectionService.Instance.ConnectionModel.BoxInfoList.FirstOrDefault(hw => hw.BoxId == _hardwareId);
                if (_hardwareInfo != hardwareInfo)
                {
                    if (_hardwareInfo != null)
                    {
                        // Passing String.Empty to PropertyChangedEventManager registers for every
                        // property of the source; removing the old handler before assignment stops
                        // the old box info from still triggering updates.
                        PropertyChangedEventManager.RemoveHandler(_hardwareInfo, HardwareInfo_PropertyChanged, String.Empty);
                    }
                    HardwareInfo = hardwareInfo;
                    if (_hardwareInfo != null)
                    {
                        PropertyChangedEventManager.AddHandler(_hardwareInfo, HardwareInfo_PropertyChanged, String.Empty);
                    }
                }
                // Every node refreshes its own hardware info on each call, even when the device's
                // box info object did not change.
                foreach (var node in NodeList)
                {
                    node.UpdateHardwareInfo();
                }
            }
            UpdateState();
        }

        /// <summary>
        /// Any change on the box info may alter IsIndicating or BoxInterfaceVersion, so both the
        /// fixed-IP capability and the discovery state are re-evaluated.
        /// </summary>
        private void HardwareInfo_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyPropertyChanged(nameof(CanSetFixedIpAddress));
            UpdateState();
        }

        /// <summary>
        /// No hardware gives Unassigned. With a connected hub outside LiveOperational mode, missing
        /// info gives Discovered for a Bridge and NotDiscovered otherwise, and present info gives
        /// Indicating or Discovered. A null or disconnected hub, or LiveOperational mode, gives
        /// AssignedStateUnknown. For example, an assigned LedPod with a connected hub and no
        /// matching BoxInfo ends up NotDiscovered.
        /// </summary>
        public void UpdateState()
        {
            if (!HardwareAssigned)
            {
                BoxDiscoveryState = DiscoveryState.Unassigned;
            }
            else if (ConnectionService.Instance.HubConnector != null
                && ConnectionService.Instance.HubConnector.ConnectionState == HubConnectionState.Connected
                && ConnectionService.Instance.ConnectionModel.TestMode != TestMode.LiveOperational)
            {
                if (_hardwareInfo == null)
                {
                    if (_deviceType == DeviceType.Bridge)
                    {
                        // Bridge devices are not subject to detection.
                        BoxDiscoveryState = DiscoveryState.Discovered;
                    }
                    else
                    {
                        BoxDiscoveryState = DiscoveryState.NotDiscovered;
                    }
                }
                else if (_hardwareInfo.IsIndicating)
                {
                    BoxDiscoveryState = DiscoveryState.Indicating;
                }
                else
                {
                    BoxDiscoveryState = DiscoveryState.Discovered;
                }
            }
            else
            {
                BoxDiscoveryState = DiscoveryState.AssignedStateUnknown;
            }
        }
        internal async Task ImportHueAsync()
        {
            // If the bridge returns no data, the method exits before touching scenes or channels.
            HueBridgeModel bridge = await ConnectionService.Instance.GetBridgeDataAsync(_hardwareId, _hueApiKey);
            if (bridge == null)
            {
                return;
            }
            HueScenes = bridge.Scenes;
            // Only this device's channels with Id above 1 count as existing; the removal and
            // creation passes below work on this snapshot.
            DeviceChannelModel[] existingChannels = RoomDirector.Instance.DeviceViewModel.ChannelCollection.Where(x => x.Device == this && x.Id > 1).ToArray();
            // Remove channels whose lights or groups no longer exist on the bridge
            var lightsAndGroups = bridge.Lights.Union(bridge.Rooms).Union(bridge.Zones).ToArray();
            // A channel whose external name matches no current light or group loses its object
            // assignment first and is then taken out of the shared channel collection.
            foreach (DeviceChannelModel ch in existingChannels.Where(ch => !lightsAndGroups.Any(l => l.Name.Equals(ch.ExternalObjectName, StringComparison.OrdinalIgnoreCase))).ToArray())
            {
                ch.ClearObjectAssignment();
                RoomDirector.Instance.DeviceViewModel.ChannelCollection.Remove(ch);
            }
            // Create DeviceChannelModel for all HUE lights and groups and check whether there are matching objects
            var confirmCreateViewModel = new ConfirmCreateHueObjectViewModel("There is no matching light object exist yet. Do you also want to create a new light object?");
            var confirmAssignViewModel = new ConfirmCreateHueObjectViewModel("There is a matching light object exist yet. Do you want to assign the light object?");
            
            // Creates a Light channel for each light or group that no existing channel names. If a
            // light object with the same Id already exists (ignoring case), the user is asked to
            // assign it; otherwise the user is asked to create one.
            foreach (HueLightModel light in lightsAndGroups.Where(l => !existingChannels.Any(ch => l.Name.Equals(ch.ExternalObjectName, StringComparison.OrdinalIgnoreCase))).ToArray())
            {
                DeviceChannelModel ch = RoomDirector.Instance.DeviceViewModel.GenerateChannel(this, string.Empty, light.Name, 0, new ResourceType[] { ResourceType.Light }, 0, 0);
                ch.ResourceType = ResourceType.Light;
                ch.LightType = light.LightType;
                LightModel lt = RoomDirector.Instance.LightViewModel.ItemCollection.FirstOrDefault(x => x.Id.Equals(light.Name, StringComparison.OrdinalIgnoreCase));
                if (lt != null)
                {
                    confirmAssignViewModel.ObjectId = light.Name;
                    // AllNo skips without a dialog, AllYes accepts without a dialog, and otherwise
                    // the dialog result decides.
                    if (!confirmAssignViewModel.AllNo
                        && (confirmAssignViewModel.AllYes || ConfirmAction(confirmAssignViewModel)))
                    {
                        ch.MakeObjectAssignment(lt);
                    }
                }
                else
                {
                    confirmCreateViewModel.ObjectId = light.Name;
                    if (!confirmCreateViewModel.AllNo && (confirmCreateViewModel.AllYes || ConfirmAction(confirmCreateViewModel)))
                    {
                        ch.CreateAndAttachNewObject(light.Name);
                    }
                }
            }
            // Now all channels for HUE lights exist. Check all existing channels and assign HUE device ids
            foreach (HueLightModel light in lightsAndGroups)
            {
                DeviceChannelModel ch = RoomDirector.Instance.DeviceViewModel.ChannelCollection.FirstOrDefault(ch => ch.Device == this && string.Equals(ch.ExternalObjectName, light.Name, StringComparison.OrdinalIgnoreCase));
                if (ch == null)
                {
                    continue;
                }
                ch.HueDeviceId = light.Id;
                ch.HueDeviceType = light.HueType;
            }
        }

        /// <summary>
        /// Shows a modal dialog owned by the main window; a null dialog result, such as a closed
        /// window, counts as no.
        /// </summary>
        private static bool ConfirmAction(ConfirmCreateHueObjectViewModel model)
        {
            var dialog = new ConfirmCreateHueObjectDialog(model)
            {
                Owner = Application.Current.MainWindow
            };
            return dialog.ShowDialog() ?? false;
        }

        /// <summary>
        /// Tests with the stored hardware id and API key and reports the outcome, including the
        /// failure reason, in a message box.
        /// </summary>
        internal async Task TestHueAsync()
        {
            var (success, failReason) = await ConnectionService.Instance.TestHueConnectionAsync(_hardwareId, _hueApiKey);
            RadMessageBox.Show(success ? "Successfully contacted the HUE bridge." : $"Error contacting the bridge. Error: {failReason}.", MessageBoxButton.OK, false);
        }

        /// <summary>
        /// Tests the gateway at the stored IP address and port, for example the default 502 for a
        /// new Modbus device.
        /// </summary>
        internal async Task TestModbusAsync()
        {
            var (success, failReason) = await ConnectionService.Instance.TestModbusConnectionAsync(_ipAddress, _port);
            RadMessageBox.Show(success ? "Successfully contacted the Modbus TCP gateway." : $"Error contacting the Modbus TCP gateway. {failReason}", MessageBoxButton.OK, false);
        }

        /// <summary>
        /// Acts only for WebPlayer and WebAudio. It makes sure the base directory and a per-device
        /// folder exist, then copies the media player template files into that folder.
        /// </summary>
        public void CheckWebPlayerFiles(string baseDirectoryName)
        {
            if (DeviceType == DeviceType.WebPlayer || DeviceType == DeviceType.WebAudio)
            {
                if (!System.IO.Directory.Exists(baseDirectoryName))
                {
                    System.IO.Directory.CreateDirectory(baseDirectoryName);
                }
                string customizableFilesPath;
                string sourceHtmlFilePath;
                string sourceJsFilePath;
                string htmlFilePath;
                string jsFilePath;
                // On first use, the folder is named after the Id, with _1, _2 and so on appended
                // until the path is free. For example, Id "Lobby" with "Lobby" and "Lobby_1"
                // present becomes "Lobby_2". The name is stored in the field directly, so no
                // change notification is raised.
                if (string.IsNullOrEmpty(_customizableFilesDirName))
                {
                    _customizableFilesDirName = this.Id;
                    customizableFilesPath = System.IO.Path.Combine(baseDirectoryName, _customizableFilesDirName);
                    int i = 1;
                    while (System.IO.Directory.Exists(customizableFilesPath))
                    {
                        customizableFilesPath = System.IO.Path.Combine(baseDirectoryName, $"{_customizableFilesDirName}_{i}");
                        i++;
                    }
                    _customizableFilesDirName = System.IO.Path.GetFileName(customizableFilesPath);
                    System.IO.Directory.CreateDirectory(customizableFilesPath);
                }
                else
                {
                    // A stored folder name is reused, and the folder is recreated if it has been
                    // deleted.
                    customizableFilesPath = System.IO.Path.Combine(baseDirectoryName, _customizableFilesDirName);
                    if (!System.IO.Directory.Exists(customizableFilesPath))
                    {
                        System.IO.Directory.CreateDirectory(customizableFilesPath);
                    }
                }
                // Templates come from a "Files" folder next to the executing assembly; an existing
                // copy is never overwritten, so edits made in the device folder are kept.
                var executingAssemblyPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                sourceHtmlFilePath = System.IO.Path.Combine(executingAssemblyPath, "Files", "mediaplayer.html");
                sourceJsFilePath = System.IO.Path.Combine(executingAssemblyPath, "Files", "mediaplayer.js");
                htmlFilePath = System.IO.Path.Combine(customizableFilesPath, "mediaplayer.html");
                jsFilePath = System.IO.Path.Combine(customizableFilesPath, "mediaplayer.js");
                if (!System.IO.File.Exists(htmlFilePath))
                {
                    System.IO.File.Copy(sourceHtmlFilePath, htmlFilePath);
                }
                if (!System.IO.File.Exists(jsFilePath))
                {
                    System.IO.File.Copy(sourceJsFilePath, jsFilePath);
                }
            }
        }

        /// <summary>
        /// Recomputes overlap flags first, so the check sees current channel assignments; with
        /// silent set, only the flags change.
        /// </summary>
        public void CheckForOverlaps(bool silent = false)
        {
            UpdateFixtureOverlapWarnings();
            if (!silent && _fixtureList.Any(x => x.HasOverlap))
            {
                RadMessageBox.Show("Overlapping fixtures have been detected. Please correct the DMX channel assignments.", MessageBoxButton.OK, false);
            }
        }

        /// <summary>
        /// The first pass clears all flags, the second flags fixtures outside DMX channels 1 to
        /// 512, and the third compares every pair once as closed intervals. For example, A at 10
        /// with span 4 covers 10 to 13, and B at 13 with span 2 covers 13 to 14; since 10 &lt;= 14
        /// and 13 &lt;= 13, both are flagged. A fixture at 510 with span 4 ends at 513 and is
        /// flagged as out of range.
        /// </summary>
        private void UpdateFixtureOverlapWarnings()
        {
            foreach (var fixture in _fixtureList)
            {
                fixture.HasOverlap = false;
            }
            foreach (var fixture in _fixtureList)
            {
                int firstChannel = fixture.DmxChannel;
                int lastChannel = firstChannel + fixture.ChannelSpan - 1;
                if (firstChannel < 1 || lastChannel > 512)
                {
                    fixture.HasOverlap = true;
                }
            }
            for (int k = 0; k < _fixtureList.Count; k++)
            {
                int firstChannely = _fixtureList[k].DmxChannel;
                int lastChannely = firstChannely + _fixtureList[k].ChannelSpan - 1;
                for (int n = k + 1; n < _fixtureList.Count; n++)
                {
                    int firstChannelx = _fixtureList[n].DmxChannel;
                    int lastChannelx = firstChannelx + _fixtureList[n].ChannelSpan - 1;
                    if (firstChannely <= lastChannelx && firstChannelx <= lastChannely)
                    {
                        _fixtureList[k].HasOverlap = true;
                        _fixtureList[n].HasOverlap = true;
                    }
                }
            }
        }

        public void UpdateAudioSettings()
        {
            NotifyPropertyChanged(nameof(EnabledAudioSettings));
            // Standard audio keeps exactly one settings entry. An empty list gets a new default
            // entry, and extra entries are removed from the front, so the last entry survives.
            if (HasStandardAudioSettings)
            {
                if (_audioSettingsList.Count == 0)
                {
                    _audioSettingsList.Add(new AudioSettingsModel());
                }

                while (_audioSettingsList.Count > 1)
                {
                    _audioSettingsList.RemoveAt(0);
                }
                // The overview reads "Default" when no card is chosen; otherwise it shows the card
                // id followed by the master volume, for example "<card>: 80%".
                AudioSettingsOverview = (string.IsNullOrEmpty(AudioSettingsList.FirstOrDefault()?.AudioCardId)
                    ? "Default"
                    : $"{AudioSettingsList.FirstOrDefault().AudioCardId}: {AudioSettingsList.FirstOrDefault().MasterVolume}%");
            }
            if (_deviceType == DeviceType.AudioPlayer)
            {
                // Iterates the filtered view, so when the sub-device filter is active, only the
                // channels currently visible get their audio outputs updated.
                foreach (DeviceChannelModel ch in _channelCollectionView)
                {
                    ch.UpdateAudioOutputs(AudioSettingsList);
                }
            }
        }

        /// <summary>
        /// Repeated calls return immediately. Clearing _hardwareInfo through the field bypasses the
        /// setter, so no notifications or state updates run during disposal.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _channelSource.Dispose();
            WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>.RemoveHandler(ConnectionService.Instance.ConnectionModel, nameof(INotifyPropertyChanged.PropertyChanged), ConnectionModel_PropertyChanged);
            if (_hardwareInfo != null)
            {
                PropertyChangedEventManager.RemoveHandler(_hardwareInfo, HardwareInfo_PropertyChanged, String.Empty);
            }
            _hardwareInfo = null;
        }
    }
}
