using Calvavio.ErcDesigner.ViewModels;
/*
 * Holds one configured device for the designer and keeps its derived state in step with the shared
 * connection service. Flags based on the device type decide which editors apply. The address and
 * hardware setters rebuild the overview text and the discovery state. A filtered collection view
 * shows only this device's channels, and can be narrowed to the selected sub-device. Change events
 * from the connection model and the box info re-run UpdateState, so the discovery state follows
 * hub connectivity and box indication without polling. Hue import reconciles the device's channels
 * with the bridge's lights, rooms and zones, and Dispose must be called to drop the channel source
 * and the event subscriptions.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Data;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcPrimitives.Types;
using Calvavio.ErcDesigner.CoreConnection;
using Calvavio.ErcDesigner.EditorDialogs;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcDesigner.Services;
using Calvavio.ErcDesigner.Types;


namespace Calvavio.ErcDesigner.DataModels;

public class DeviceModel : ObjectModel, IDisposable
{
    private readonly DeviceType _deviceType;
    private readonly string _profileName;
    private readonly ObservableCollection<DeviceNodeModel> _nodeList = new();
    private readonly ObservableCollection<DmxFixtureModel> _fixtureList = new();
    private readonly ObservableCollection<ModbusDeviceModel> _modbusDeviceList = new();
    private readonly ObservableCollection<AudioSettingsModel> _audioSettingsList = new();
    /// <summary>
    /// View over _channelSource, filtered by IncludesChannel. The filter reads the selection and
    /// the filter flag each time it runs, so RefreshChannelFilter must be called after either one
    /// changes.
    /// </summary>
    private readonly ICollectionView _channelCollectionView;
    /// <summary>
    /// Wraps the channel collection passed to the constructor and is disposed in Dispose.
    /// </summary>
    private readonly WeakObservableListSource _channelSource;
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
    /// <summary>
    /// Starts as an empty array, so bindings see no scenes rather than null until a Hue import
    /// fills it.
    /// </summary>
    private HueSceneModel[] _hueScenes = [];
    private bool _hardwareAssigned;
    private DiscoveryState _boxDiscoveryState;
    private string _hueApiKey;
    private BoxInfoModel _hardwareInfo;
    private DeviceConnectionState _connectionState;
    private string _audioSettingsOverview;
    private string _overview;
    private string _assignmentText;
    private bool _ipAddressApplicable = false;
    private bool _unitApplicable = false;
    private string _unitAttributeName;
    private string _customizableFilesDirName;

    public override ResourceType ResourceType => ResourceType.Device;

    public DeviceType DeviceType => _deviceType;

    public bool IsAsioAudio => _isAsioAudio;

    public string ProfileName => _profileName;
    public ICollectionView Channels => _channelCollectionView;

    public static PreferencesViewModel Preferences => RoomDirector.Instance.Preferences;

    public static bool CanHaveChannels => true;

    public bool IsBox => DeviceTypeHelper.IsBox(_deviceType);

    public bool CanSetFixedIpAddress
    {
        get
        {
            // Only the two pod types can take a fixed address, and only when the discovered box
            // reports interface version 3 or higher. With no hardware info, the lifted comparison
            // null >= 3 yields false.
            if (_deviceType == DeviceType.CalvavioSBusBox || _deviceType == DeviceType.CalvavioDmxBox)
            {
                return _hardwareInfo?.BoxInterfaceVersion >= 3;
            }

            return false;
        }
    }

    public bool CanAutoDetect => IsBox || _deviceType == DeviceType.HueBridge;

    /// <summary>
    /// These types get channels bound to external objects. CanAddChannels and SubTypeApplicable
    /// build on this flag, and AddressApplicable excludes it.
    /// </summary>
    public bool ExternalObjectApplicable =>
        _deviceType == DeviceType.CustomSmartBox || _deviceType == DeviceType.Visualizer ||
        _deviceType == DeviceType.WebPlayer || _deviceType == DeviceType.CalvavioAudioBox ||
        _deviceType == DeviceType.CalvavioMediaBox || _deviceType == DeviceType.MqttDevice;

    public bool IsWebPlayer => _deviceType == DeviceType.WebPlayer || _deviceType == DeviceType.CalvavioMediaBox;

    public bool DmxApplicable => _deviceType == DeviceType.DmxEnttecPro || _deviceType == DeviceType.CalvavioDmxBox;

    public bool ModbusApplicable => _deviceType == DeviceType.ModbusTcpGateway;

    public bool MqttApplicable => _deviceType == DeviceType.MqttDevice;

    /// <summary>
    /// LumaViewPod exposes nodes as sub-devices, the DMX types expose fixtures, and the Modbus
    /// gateway exposes Modbus devices. SelectedSubDeviceName follows the same split.
    /// </summary>
    public bool HasSubDevices => DmxApplicable || ModbusApplicable || _deviceType == DeviceType.CalvavioSBusBox;

    /// <summary>
    /// Checkbox text matching the sub-device kind; every other type, including the DMX types, uses
    /// the fixture wording.
    /// </summary>
    public string ChannelFilterText => _deviceType switch
    {
        DeviceType.CalvavioSBusBox => "Show channels for selected pod only",
        DeviceType.ModbusTcpGateway => "Show channels for selected Modbus device only",
        _ => "Show channels for selected fixture only"
    };

    public bool CanAddChannels => ExternalObjectApplicable;

    public bool SubTypeApplicable => _deviceType == DeviceType.HueBridge || ExternalObjectApplicable || DmxApplicable || _deviceType == DeviceType.CalvavioSBusBox;

    public bool AddressApplicable => _deviceType != DeviceType.HueBridge && !ExternalObjectApplicable && !DmxApplicable;

    /// <summary>
    /// Parsed as WebPlayer || (AudioPlayer &amp;&amp; !_isAsioAudio). A web player always has
    /// standard settings, while an audio player has them only when it is not ASIO, so this and
    /// HasAsioAudioSettings never both hold for an audio player.
    /// </summary>
    public bool HasStandardAudioSettings => _deviceType == DeviceType.WebPlayer || _deviceType == DeviceType.CalvavioAudioBox && !_isAsioAudio;

    public bool HasAsioAudioSettings => _deviceType == DeviceType.CalvavioAudioBox && _isAsioAudio;

    public ObservableCollection<DeviceNodeModel> NodeList { get { return _nodeList; } }

    public ObservableCollection<DmxFixtureModel> FixtureList { get { return _fixtureList; } }

    public ObservableCollection<ModbusDeviceModel> ModbusDeviceList { get { return _modbusDeviceList; } }

    public ObservableCollection<AudioSettingsModel> AudioSettingsList { get { return _audioSettingsList; } }

    /// <summary>
    /// Rebuilt from the list on every read, so callers get a new array each time.
    /// </summary>
    public AudioSettingsModel[] EnabledAudioSettings => _audioSettingsList.Where(s => s.Enabled).ToArray();

    public static ConnectionModel ConnectionModel => ConnectionService.Instance.ConnectionModel;

    public override bool HasInteractionState => false;

    public DeviceModel(string profileName, DeviceType deviceType, ObservableCollection<DeviceChannelModel> channels, bool audioIsAsio)
    {
        _deviceType = deviceType;
        // A null profile name falls back to the profile registered for the device type. The result
        // is null if no such profile is returned.
        _profileName = profileName ?? ProfileManager.Instance.GetDeviceProfile(deviceType)?.ProfileName;
        _isAsioAudio = audioIsAsio;
        // Seeds defaults: 502 is the standard Modbus TCP port and 1883 the standard MQTT port,
        // with the MQTT server expected on the local machine.
        if (_deviceType == DeviceType.ModbusTcpGateway)
        {
            _port = 502;
        }
        else if (_deviceType == DeviceType.MqttDevice)
        {
            _port = 1883;
            _ipAddress = "localhost";
        }
        // The filter delegate calls IncludesChannel. The selection and the flag are still at their
        // defaults here, so the initial view holds every channel of this device.
        _channelSource = new WeakObservableListSource(channels);
        _channelCollectionView = new ListCollectionView(_channelSource)
        {
            Filter = item => IncludesChannel(item as DeviceChannelModel)
        };
        // EnableAttributes and UpdateOverview run before UpdateState. UpdateOverview derives
        // HardwareAssigned, which is false here because no hardware ID is set yet, so UpdateState
        // reports Unassigned.
        EnableAttributes();
        UpdateOverview();
        UpdateState();
        // A weak subscription, so the long-lived connection model does not keep this device alive;
        // Dispose also removes it explicitly.
        WeakEventManager<System.ComponentModel.INotifyPropertyChanged, PropertyChangedEventArgs>.AddHandler(ConnectionService.Instance.ConnectionModel, nameof(INotifyPropertyChanged.PropertyChanged), ConnectionModel_PropertyChanged);
    }

    /// <summary>
    /// Any property change on the connection model re-evaluates the discovery state, because
    /// UpdateState reads the model's test mode.
    /// </summary>
    private void ConnectionModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        UpdateState();
    }

    #region Bindable Properties

    public override string Id
    {
        get { return base.Id; }
        set
        {
            // Overriding Id keeps the Name line of Overview in step with renames.
            base.Id = value;
            UpdateOverview();
        }
    }

    public string IpAddress
    {
        get { return _ipAddress; }
        set
        {
            // Only a real change notifies and rebuilds the overview; the other address setters use
            // the same guard.
            if (value != _ipAddress)
            {
                _ipAddress = value;
                NotifyPropertyChanged();
                UpdateOverview();
            }
        }
    }

    public int Port
    {
        get { return _port; }
        set
        {
            if (value != _port)
            {
                _port = value;
                NotifyPropertyChanged();
                UpdateOverview();
            }
        }
    }

    public string SerialPort
    {
        get { return _serialPort; }
        set
        {
            if (value != _serialPort)
            {
                _serialPort = value;
                NotifyPropertyChanged();
                UpdateOverview();
            }
        }
    }
    
    public string HardwareId
    {
        get => _hardwareId;
        set
        {
            if (value != _hardwareId)
            {
                _hardwareId = value;
                NotifyPropertyChanged();
                // UpdateHardwareInfo runs first and calls UpdateState with the old
                // HardwareAssigned value. UpdateOverview then recomputes HardwareAssigned; if that
                // value flips, its setter calls UpdateState again, so the final state reflects the
                // new ID.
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
                NotifyPropertyChanged();
                UpdateOverview();
            }
        }
    }

    public bool HardwareAssigned
    {
        get => _hardwareAssigned;
        set
        {
            if (value != _hardwareAssigned)
            {
                _hardwareAssigned = value;
                NotifyPropertyChanged();
                UpdateState();
                // UpdateOverview assigns HardwareAssigned again, but with the same value, so the
                // guard stops the cycle after one round.
                UpdateOverview();
            }
        }
    }

    public BoxInfoModel HardwareInfo
    {
        get => _hardwareInfo;
        set
        {
            if (value != _hardwareInfo)
            {
                _hardwareInfo = value;
                NotifyPropertyChanged();
                // CanSetFixedIpAddress is computed from the box interface version, so its binding
                // must be told when the info object is swapped.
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
                NotifyPropertyChanged();
            }
        }
    }

    public string Overview
    {
        get { return _overview; }
        set
        {
            if (_overview != value)
            {
                _overview = value;
                NotifyPropertyChanged();
            }
        }
    }

    public string AssignmentText
    {
        get { return _assignmentText; }
        set
        {
            if (_assignmentText != value)
            {
                _assignmentText = value;
                NotifyPropertyChanged();
            }
        }
    }

    public bool IpAddressApplicable
    {
        get { return _ipAddressApplicable; }
        set
        {
            if (value != _ipAddressApplicable)
            {
                _ipAddressApplicable = value;
                NotifyPropertyChanged();
            }
        }
    }

    public bool UnitApplicable
    {
        get { return _unitApplicable; }
        set
        {
            if (value != _unitApplicable)
            {
                _unitApplicable = value;
                NotifyPropertyChanged();
            }
        }
    }

    public string UnitAttributeName
    {
        get { return _unitAttributeName; }
        set
        {
            if (value != _unitAttributeName)
            {
                _unitAttributeName = value;
                NotifyPropertyChanged();
            }
        }
    }

    public string CustomizableFilesDirName
    {
        get { return _customizableFilesDirName; }
        set
        {
            if (value != _customizableFilesDirName)
            {
                _customizableFilesDirName = value;
                NotifyPropertyChanged();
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
                NotifyPropertyChanged();
            }
        }
    }

    public DeviceChannelModel SelectedChannel
    {
        get { return _selectedChannel; }
        set
        {
            if (value != _selectedChannel)
            {
                _selectedChannel = value;
                NotifyPropertyChanged();
            }
            // Runs even when the same channel is selected again, so reselecting still refreshes
            // that channel's filter.
            UpdateFilters();
        }
    }

    public void UpdateFilters()
    {
        // Only the selected channel's filter is refreshed; with no selection this does nothing.
        _selectedChannel?.RefreshFilter();
    }

    public DeviceNodeModel SelectedNode
    {
        get
        {
            return _selectedNode;
        }
        set
        {
            if (value != _selectedNode)
            {
                _selectedNode = value;
                NotifyPropertyChanged();
                NotifyPropertyChanged(nameof(SelectedSubDeviceName));
                // A new selection changes SelectedSubDeviceName, which the channel view filter
                // reads; that is why the name is notified and the view refreshed.
                RefreshChannelFilter();
            }
        }
    }

    public DmxFixtureModel SelectedFixture
    {
        get
        {
            return _selectedFixture;
        }
        set
        {
            if (value != _selectedFixture)
            {
                _selectedFixture = value;
                NotifyPropertyChanged();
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
                NotifyPropertyChanged();
                NotifyPropertyChanged(nameof(SelectedSubDeviceName));
                RefreshChannelFilter();
            }
        }
    }

    /// <summary>
    /// Picks the selection that matches the device's sub-device kind: fixtures for the DMX types,
    /// Modbus devices for the gateway, and nodes otherwise. The result is null when nothing is
    /// selected.
    /// </summary>
    public string SelectedSubDeviceName => DmxApplicable
        ? SelectedFixture?.Name
        : ModbusApplicable
            ? SelectedModbusDevice?.Name
            : SelectedNode?.NodeName;

    public bool FilterChannelsBySelectedSubDevice
    {
        get => _filterChannelsBySelectedSubDevice;
        set
        {
            if (value != _filterChannelsBySelectedSubDevice)
            {
                _filterChannelsBySelectedSubDevice = value;
                NotifyPropertyChanged();
                RefreshChannelFilter();
            }
        }
    }

    public void RefreshChannelFilter()
    {
        // Re-runs IncludesChannel over every item of the view.
        _channelCollectionView.Refresh();
    }

    internal bool IncludesChannel(DeviceChannelModel channel)
    {
        // Channels of other devices are always excluded. A null channel also fails, since
        // null?.Device is null and this is not.
        if (!ReferenceEquals(channel?.Device, this))
            return false;

        string subDeviceName = SelectedSubDeviceName;
        // With the filter on, only channels whose GroupName exactly matches the selected
        // sub-device name pass. For example, with fixture "Par1" selected, a channel grouped
        // "Par1" shows and one grouped "Par2" is hidden. With the filter off or nothing selected,
        // all of this device's channels show.
        return !FilterChannelsBySelectedSubDevice
            || string.IsNullOrEmpty(subDeviceName)
            || string.Equals(channel.GroupName, subDeviceName, StringComparison.Ordinal);
    }

    public HueSceneModel[] HueScenes
    {
        get { return _hueScenes; }
        set
        {
            if (value != _hueScenes)
            {
                _hueScenes = value;
                NotifyPropertyChanged();
            }
        }
    }

    public string AudioSettingsOverview
    {
        get { return _audioSettingsOverview; }
        set
        {
            if (value != _audioSettingsOverview)
            {
                _audioSettingsOverview = value;
                NotifyPropertyChanged();
            }
        }
    }
    #endregion

    #region Methods
    public void EnableAttributes()
    {
        // Only the Modbus gateway edits an IP address through this flag, and unit entry is never
        // enabled by this method.
        IpAddressApplicable = _deviceType == DeviceType.ModbusTcpGateway;
        UnitApplicable = false;
    }

    public void UpdateOverview()
    {
        StringBuilder sb = new();
        // Overview always has exactly two lines: the type, then the name.
        sb.Append($"Type: {ProfileName}");
        sb.Append($"\nName: {Id}");
        Overview = sb.ToString();
        // HardwareAssigned is derived from whether a hardware ID is set, so a null or empty ID
        // means unassigned.
        HardwareAssigned = !string.IsNullOrEmpty(_hardwareId);
        string assigned = HardwareAssigned ? "yes" : "no";
        if (IsBox)
        {
            // A box shows the not-found text only when its state is NotDiscovered outside live
            // operation. An unassigned box has the state Unassigned, so it takes the else branch
            // and reads "assigned: no".
            if (BoxDiscoveryState == DiscoveryState.NotDiscovered && ConnectionService.Instance.ConnectionModel.TestMode != TestMode.LiveOperational)
            {
                AssignmentText = $"Box is assigned but not found.";
            }
            else
            {
                AssignmentText = $"Box is assigned: {assigned}";
            }
        }
        else if (DeviceType == DeviceType.HueBridge)
        {
            // Bridges get only the yes/no text; other device types leave AssignmentText unchanged.
            AssignmentText = $"Bridge is assigned: {assigned}";
        }
    }

    public void UpdateHardwareInfo()
    {
        // After Dispose, no new subscription to box info may be made, so the method exits early.
        if (_disposed)
        {
            return;
        }

        if (IsBox)
        {
            // Looks up the box by exact BoxId in the connection model's box list. The result is
            // null when the ID is unset or no box with that ID is listed.
            BoxInfoModel hardwareInfo = ConnectionService.Instance.ConnectionModel.BoxInfoList.FirstOrDefault(hw => hw.BoxId == _hardwareId);
            if (!ReferenceEquals(_hardwareInfo, hardwareInfo))
            {
                if (_hardwareInfo != null)
                {
                    // The handler moves from the old info object to the new one; string.Empty
                    // subscribes to every property change. Assigning through the HardwareInfo
                    // setter also raises the fixed-IP notification and updates the state.
                    PropertyChangedEventManager.RemoveHandler(_hardwareInfo, HardwareInfo_PropertyChanged, string.Empty);
                }
                HardwareInfo = hardwareInfo;
                if (_hardwareInfo != null)
                {
                    PropertyChangedEventManager.AddHandler(_hardwareInfo, HardwareInfo_PropertyChanged, string.Empty);
                }
            }

            // Nodes refresh their own hardware info whenever the box is rechecked, even if the
            // info object did not change.
            foreach (var node in NodeList)
            {
                node.UpdateHardwareInfo();
            }
        }
        // Runs for every device type, so devices that are not boxes still get their discovery
        // state recomputed.
        UpdateState();
    }

    private void HardwareInfo_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // A change such as the interface version or the indication flag can alter both the
        // fixed-IP capability and the Indicating state.
        NotifyPropertyChanged(nameof(CanSetFixedIpAddress));
        UpdateState();
    }

    public void UpdateState()
    {
        // Unassigned takes priority over every other state, and the hub is not consulted.
        if (!HardwareAssigned)
        {
            BoxDiscoveryState = DiscoveryState.Unassigned;
            return;
        }

        // Discovery is judged only while the hub connector exists and is connected, and the model
        // is not in live operational mode; otherwise the state is AssignedStateUnknown. For
        // example, under a connected hub an assigned box with no matching info is NotDiscovered,
        // and the same box with info reporting IsIndicating is Indicating.
        if (ConnectionService.Instance.HubConnector != null 
            && ConnectionService.Instance.HubConnector.ConnectionState == Calvavio.ErcCoreWebClient.HubConnectionState.Connected
            && ConnectionService.Instance.ConnectionModel.TestMode != TestMode.LiveOperational)
        {
            if (_hardwareInfo == null)
            {
                if (_deviceType == DeviceType.HueBridge)
                {
                    // A bridge doesn't get discovered, so if we know it's assigned, we set the state to discovered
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
    #endregion

    internal async Task ImportHueAsync()
    {
        // Returns without any change when no bridge data comes back, leaving the scenes and
        // channels as they were.
        HueBridgeModel bridgeData = await ConnectionService.Instance.GetBridgeDataAsync(_hardwareId, _hueApiKey);
        if (bridgeData == null)
        {
            return;
        }

        HueScenes = bridgeData.Scenes;

        RoomDirector roomDirector = RoomDirector.Instance;
        ObservableCollection<DeviceChannelModel> existingChannels = roomDirector.DeviceViewModel.ChannelCollection;
        // Candidates are this device's channels with an Id above 1, or channels already linked to
        // a Hue resource. A channel with an Id of 1 or less and no Hue link is never matched,
        // renamed or removed by the import. Every candidate still unmatched after the loop is
        // deleted.
        List<DeviceChannelModel> candidateChannels = existingChannels
            .Where(ch => ReferenceEquals(ch.Device, this) && (ch.Id > 1 || ch.HueDeviceId != Guid.Empty))
            .ToList();

        // Lights, rooms and zones are reconciled in one pass, in that order. resourceIds lets the
        // name fallback skip channels still linked to another current resource.
        HueLightModel[] resources = [.. bridgeData.Lights, .. bridgeData.Rooms, .. bridgeData.Zones];
        HashSet<Guid> resourceIds = resources.Select(resource => resource.Id).ToHashSet();
        // Each dialog model is created once per import. The AllYes and AllNo flags that
        // ConfirmHueImport reads therefore persist across the loop, and once set they answer later
        // questions of the same kind without a dialog.
        ConfirmCreateHueObjectViewModel confirmSwitch = new("Hue reports an on/off-only device. Change its channel to Output and detach the assigned Light?");
        ConfirmCreateHueObjectViewModel confirmLight = new("Hue reports a light with dimming or color controls. Change its channel to Light and detach the assigned Output?");
        ConfirmCreateHueObjectViewModel confirmCreateLight = new("Create and assign a Light object?");
        ConfirmCreateHueObjectViewModel confirmCreateOutput = new("Create and assign an Output object?");
        ConfirmCreateHueObjectViewModel confirmAssignExisting = new("Assign the matching object to this Hue channel?");
        foreach (HueLightModel resource in resources)
        {
            string lightName = resource.GetChannelName(ResourceType.Light);
            string outputName = resource.GetChannelName(ResourceType.Output);
            // Matching prefers a channel already linked to this resource's ID. Failing that, it
            // takes a channel whose link is not one of the bridge's current resources and whose
            // external name equals the light-style name, ignoring case; for Hue type "light" the
            // output-style name also counts. A matched channel is taken out of the candidates, so
            // it cannot match twice or be deleted.
            DeviceChannelModel channel = candidateChannels.FirstOrDefault(ch => ch.HueDeviceId == resource.Id)
                ?? candidateChannels.FirstOrDefault(ch =>
                    !resourceIds.Contains(ch.HueDeviceId)
                    && (string.Equals(ch.ExternalObjectName, lightName, StringComparison.OrdinalIgnoreCase)
                        || (resource.HueType == "light" && string.Equals(ch.ExternalObjectName, outputName, StringComparison.OrdinalIgnoreCase))));
            // IsSwitchable true maps to Output, and false or null maps to Light. A null value,
            // however, never forces a type change on an existing channel.
            ResourceType resourceType = resource.IsSwitchable == true ? ResourceType.Output : ResourceType.Light;
            bool resourceTypeChanged;
            if (channel == null)
            {
                // A new channel always counts as changed, so it goes on to the object assignment
                // step below.
                channel = roomDirector.DeviceViewModel.GenerateChannel(this, string.Empty, resource.GetChannelName(resourceType), 0, [resourceType], 0, 0);
                resourceTypeChanged = true;
            }
            else
            {
                candidateChannels.Remove(channel);
                // An existing channel changes type only when Hue states its switchability, the
                // type differs, and either no object is assigned or the user accepts detaching it.
                // If the user refuses, the channel keeps its old type.
                resourceTypeChanged = resource.IsSwitchable != null
                    && channel.ResourceType != resourceType
                    && (!channel.ObjectAssigned || ConfirmHueImport(resourceType == ResourceType.Output ? confirmSwitch : confirmLight, channel.AssignedObjectId));
                if (resourceTypeChanged)
                {
                    channel.SetHueResourceType(resourceType);
                }
            }

            // The name comes from the channel's actual type, which may differ from resourceType
            // when a change was declined.
            string channelName = resource.GetChannelName(channel.ResourceType);
            channel.ExternalObjectName = channelName;
            channel.HueDeviceId = resource.Id;
            channel.HueDeviceType = resource.HueType;
            // Object assignment is revisited only after a type change or a creation; unchanged
            // channels keep their current object.
            if (resourceTypeChanged)
            {
                if (channel.ResourceType == ResourceType.Light)
                {
                    channel.LightType = resource.LightType;
                }
                // Reuses an existing object only if it is bound to no channel, the channel accepts
                // it, and its Id equals the channel name, ignoring case.
                ObjectModel matchedObject = roomDirector.ObjectCollection.FirstOrDefault(obj => obj.DeviceChannel == null
                    && channel.CanAssign(obj)
                    && string.Equals(obj.Id, channelName, StringComparison.OrdinalIgnoreCase));
                if (matchedObject != null)
                {
                    if (ConfirmHueImport(confirmAssignExisting, matchedObject.Id))
                    {
                        channel.MakeObjectAssignment(matchedObject);
                    }
                }
                else
                {
                    // Picks a free name by appending -2, -3 and so on. For example, if "Desk" and
                    // "Desk-2" exist, the new object is offered as "Desk-3".
                    string name = channelName;
                    for (int suffix = 2; roomDirector.ObjectCollection.Any(obj => string.Equals(obj.Id, name, StringComparison.OrdinalIgnoreCase)); suffix++)
                    {
                        name = $"{channelName}-{suffix}";
                    }

                    // The create prompt follows resourceType, the type Hue reported, even when the
                    // channel kept its old type.
                    if (ConfirmHueImport(resourceType == ResourceType.Output ? confirmCreateOutput : confirmCreateLight, name))
                    {
                        channel.CreateAndAttachNewObject(name);
                    }
                }
            }
        }

        // Channels left in the candidates matched no Hue resource. Their object assignment is
        // cleared before they are removed from the shared channel collection.
        foreach (DeviceChannelModel channel in candidateChannels)
        {
            channel.ClearObjectAssignment();
            existingChannels.Remove(channel);
        }
    }

    private static bool ConfirmHueImport(ConfirmCreateHueObjectViewModel model, string objectId)
    {
        model.ObjectId = objectId;
        // AllNo answers no and AllYes answers yes without showing a dialog. Otherwise the modal
        // dialog decides, and closing it without confirming counts as no.
        return !model.AllNo && (model.AllYes || ConfirmAction(model));
    }

    private static bool ConfirmAction(ConfirmCreateHueObjectViewModel model)
    {
        // Owned by the main window, so the modal dialog stays on top of it.
        return new ConfirmCreateHueObjectDialog(model) { Owner = Application.Current.MainWindow }.ShowDialog() == true;
    }

    internal async Task TestHueAsync()
    {
        // The hardware ID serves as the bridge identifier for the test, together with the stored
        // API key.
        var (success, errorMessage) = await ConnectionService.Instance.TestHueConnectionAsync(_hardwareId, _hueApiKey);

        string resultMessage = success
            ? "Successfully contacted the HUE bridge."
            : $"Error contacting the bridge. Error: {errorMessage}.";
        RadMessageBox.Show(resultMessage, MessageBoxButton.OK, false);
    }

    internal async Task TestModbusAsync()
    {
        // Uses the configured address and port, which default to 502 for this device type.
        var (success, errorMessage) = await ConnectionService.Instance.TestModbusConnectionAsync(_ipAddress, _port);

        string resultMessage = success
            ? "Successfully contacted the Modbus TCP gateway."
            : $"Error contacting the Modbus TCP gateway. {errorMessage}";
        RadMessageBox.Show(resultMessage, MessageBoxButton.OK, false);
    }

    public void CheckWebPlayerFiles(string baseDirectoryName)
    {
        // Other device types get no files.
        if ((DeviceType == DeviceType.CalvavioMediaBox) || (DeviceType == DeviceType.WebPlayer))
        {
            if (!Directory.Exists(baseDirectoryName))
            {
                Directory.CreateDirectory(baseDirectoryName);
            }

            string directoryName;
            // The first call picks a free folder name: the device Id, then Id_1, Id_2 and so on.
            // For example, with "Lobby" and "Lobby_1" taken, the folder becomes "Lobby_2". The
            // chosen name is kept, so later calls reuse the same folder.
            if (string.IsNullOrEmpty(_customizableFilesDirName))
            {
                _customizableFilesDirName = Id;
                directoryName = Path.Combine(baseDirectoryName, _customizableFilesDirName);
                int suffix = 1;
                while (Directory.Exists(directoryName))
                {
                    directoryName = Path.Combine(baseDirectoryName, $"{Id}_{suffix}");
                    suffix++;
                }
                // Reads the final folder name back from the path, because the loop may have added
                // a suffix.
                _customizableFilesDirName = Path.GetFileName(directoryName);
                Directory.CreateDirectory(directoryName);
            }
            else
            {
                directoryName = Path.Combine(baseDirectoryName, _customizableFilesDirName);
                if (!Directory.Exists(directoryName))
                {
                    Directory.CreateDirectory(directoryName);
                }
            }

            // The templates come from the Files folder beside the executing assembly.
            string baseExeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string baseHtmlPath = Path.Combine(baseExeDir, "Files", "mediaplayer.html");
            string baseJsPath = Path.Combine(baseExeDir, "Files", "mediaplayer.js");
            string htmlPath = Path.Combine(directoryName, "mediaplayer.html");
            string jsPath = Path.Combine(directoryName, "mediaplayer.js");
            // Templates are copied only when missing, so edits to an existing player's files are
            // never overwritten. File.Copy throws if a template file is absent.
            if (!File.Exists(htmlPath))
            {
                File.Copy(baseHtmlPath, htmlPath);
            }
            if (!File.Exists(jsPath))
            {
                File.Copy(baseJsPath, jsPath);
            }
        }
    }

    public void CheckForOverlaps(bool silent = false)
    {
        // The flags are recomputed on every call, so a silent call still updates each fixture's
        // HasOverlap for display.
        UpdateFixtureOverlapWarnings();

        if (!silent && _fixtureList.Any(x => x.HasOverlap))
        {
            RadMessageBox.Show("Overlapping fixtures have been detected. Please correct the DMX channel assignments.", MessageBoxButton.OK, false);
        }
    }

    private void UpdateFixtureOverlapWarnings()
    {
        // Cleared first so that fixtures corrected since the last check lose their flag; both
        // later passes only ever set it.
        foreach (var fixture in _fixtureList)
        {
            fixture.HasOverlap = false;
        }

        // Out of range
        foreach (var fixture in _fixtureList)
        {
            int start = fixture.DmxChannel;
            // A fixture occupies DmxChannel through DmxChannel + ChannelSpan - 1 and must fit the
            // 512-channel DMX universe. For example, start 510 with span 4 ends at 513 and is
            // flagged. Out-of-range fixtures share the HasOverlap flag with overlapping ones.
            int end = start + fixture.ChannelSpan - 1;

            if (start < 1 || end > 512)
            {
                fixture.HasOverlap = true;
            }
        }

        // overlap
        for (int i = 0; i < _fixtureList.Count; i++)
        {
            int aStart = _fixtureList[i].DmxChannel;
            int aEnd = aStart + _fixtureList[i].ChannelSpan - 1;

            for (int j = i + 1; j < _fixtureList.Count; j++)
            {
                int bStart = _fixtureList[j].DmxChannel;
                int bEnd = bStart + _fixtureList[j].ChannelSpan - 1;

                // Inclusive range test: fixtures at 1–6 and 6–9 overlap on channel 6, while 1–5
                // and 6–9 do not. Each pair is compared once, and both members are flagged.
                bool overlaps = aStart <= bEnd && bStart <= aEnd;
                if (!overlaps)
                {
                    continue;
                }

                _fixtureList[i].HasOverlap = true;
                _fixtureList[j].HasOverlap = true;
            }
        }
    }

    public void UpdateAudioSettings()
    {
        // Notified unconditionally, because EnabledAudioSettings is computed from the list on each
        // read.
        NotifyPropertyChanged(nameof(EnabledAudioSettings));

        if (HasStandardAudioSettings)
        {
            // Standard audio keeps exactly one entry. A default entry is added when the list is
            // empty, and extra entries are removed from the front, so the last one survives.
            if (_audioSettingsList.Count == 0)
            {
                _audioSettingsList.Add(new AudioSettingsModel());
            }
            
            while (_audioSettingsList.Count > 1)
            {
                _audioSettingsList.RemoveAt(0);
            }
            var first = AudioSettingsList.FirstOrDefault();
            // Shows the card and its volume, for example "Card2: 80%", or "Default" when no card
            // is chosen.
            AudioSettingsOverview = !string.IsNullOrEmpty(first?.AudioCardId) ? $"{first.AudioCardId}: {first.MasterVolume}%" : "Default";
        }

        if (_deviceType == DeviceType.CalvavioAudioBox)
        {
            // Walks the filtered view, so only channels that the current filter includes receive
            // the updated outputs.
            foreach (DeviceChannelModel channel in _channelCollectionView)
            {
                channel.UpdateAudioOutputs(AudioSettingsList);
            }
        }
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (_disposed)
        {
            return;
        }

        // Set first so that UpdateHardwareInfo, if it is still triggered, will not subscribe to
        // box info again.
        _disposed = true;
        _channelSource.Dispose();
        // Removes the same weak handler the constructor added. The info handler is removed only if
        // a box info object is held.
        WeakEventManager<System.ComponentModel.INotifyPropertyChanged, PropertyChangedEventArgs>.RemoveHandler(ConnectionService.Instance.ConnectionModel, nameof(INotifyPropertyChanged.PropertyChanged), ConnectionModel_PropertyChanged);
        if (_hardwareInfo != null)
        {
            PropertyChangedEventManager.RemoveHandler(_hardwareInfo, HardwareInfo_PropertyChanged, string.Empty);
        }
        _hardwareInfo = null;
    }
}
