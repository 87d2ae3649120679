/*
 * Backs a dialog for creating a device. It builds a filtered list of device profiles, tracks the
 * selected profile and device type, and keeps a suggested object id in step with that type.
 * Selecting a profile sets DeviceType, and the DeviceType setter asks the room's creation-name
 * session for a new suggestion. While UseDiscoveredHardware is set, choosing an entry in
 * DiscoveredDevices also sets DeviceType. The constructor subscribes to DiscoveredDevices, and
 * Dispose unsubscribes from it and disposes it.
 */
using Calvavio.ErcDesigner.CoreConnection;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcDesigner.Services;
using Calvavio.ErcPrimitives.Types;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Calvavio.ErcDesigner.ViewModels
{
    public class CreateDeviceViewModel : INotifyPropertyChanged, IDisposable
    {
        private bool disposedValue;
        private CheckItemModel<DeviceProfile> _selectedItem;
        private DeviceType _deviceType;
        private string? _objectId;
        private string? _suggestedName;

        public CheckItemModel<DeviceProfile>[] Items { get; private set; }

        public string? ObjectId
        {
            get { return _objectId; }
            set
            {
                _objectId = value;
                NotifyPropertyChanged();
            }
        }

        private void SuggestName()
        {
            // Decided before the new suggestion is computed. ObjectId is overwritten only if it is
            // blank or still equals the previous suggestion, so an id the user typed survives a
            // change of type.
            var takeSuggestion = string.IsNullOrWhiteSpace(ObjectId) || ObjectId == _suggestedName;
            // The key is per device type, e.g. "Device:HueBridge" with "Hue-Bridge" as the base
            // name, and ObjectIdExists is passed in as the collision check.
            _suggestedName = RoomDirector.Instance.CreationNames.Suggest(
                $"Device:{DeviceType}",
                GetDefaultDeviceName(DeviceType),
                RoomDirector.Instance.ObjectIdExists);
            if (takeSuggestion)
            {
                ObjectId = _suggestedName;
            }
        }

        /// <summary>
        /// Any type without its own entry falls back to the enum member's name.
        /// </summary>
        internal static string GetDefaultDeviceName(DeviceType type) => type switch
        {
            DeviceType.CalvavioDmxBox => "DMX-Box",
            DeviceType.CalvavioSBusBox => "SBUS-Box",
            DeviceType.HueBridge => "Hue-Bridge",
            DeviceType.CalvavioAudioBox => "Audio-Box",
            DeviceType.CalvavioMediaBox => "Media-Box",
            DeviceType.CustomIoBox => "Custom-IO-Box",
            DeviceType.CustomSmartBox => "Custom-Smart-Box",
            DeviceType.ModbusTcpGateway => "Modbus-Gateway",
            DeviceType.MqttDevice => "MQTT-Device",
            DeviceType.GenericDevice => "Device",
            _ => type.ToString(),
        };

        public static PreferencesViewModel Preferences => RoomDirector.Instance.Preferences;
        public BoxInfoModel? SelectedHardware { get; set; }
        public bool UseDiscoveredHardware { get; set; }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public DiscoveredDevicesViewModel DiscoveredDevices { get; private set; } = new();

        public CreateDeviceViewModel()
        {
            DiscoveredDevices.PropertyChanged += DiscoveredDevices_PropertyChanged;

            var projectType = RoomDirector.Instance.CurrentRoom.ResourceConfiguration.ProjectType;

            // In an MqttSbusOnly project, only SBus box profiles pass the first filter.
            bool includeAll = projectType != ErcBasics.Types.ProjectType.MqttSbusOnly;

            // Modbus gateways need the Modbus preference. MQTT devices need both the MQTT
            // connector preference and a project of type Mqtt.
            Items = ProfileManager.Instance.DeviceProfiles
                .Where(dp => includeAll || dp.DeviceType == DeviceType.CalvavioSBusBox)
                .Where(dp => Preferences.EnableModbus || dp.DeviceType != DeviceType.ModbusTcpGateway)
                .Where(dp => (Preferences.EnableMqttConnector && projectType == ErcBasics.Types.ProjectType.Mqtt) || dp.DeviceType != DeviceType.MqttDevice)
                .Select(profile => new CheckItemModel<DeviceProfile>(profile))
                .ToArray();

            // First throws if the filters removed every profile, so at least one must remain.
            // Assigning SelectedItem sets DeviceType, which suggests a name when the type changes.
            SelectedItem = Items.First();
            SelectedItem.IsChecked = true;

            // Needed because the DeviceType setter does nothing when the first profile's type
            // equals the field's default value, so no suggestion would exist yet.
            SuggestName();
        }

        private void DiscoveredDevices_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Reacts only to selection changes, and only while discovered hardware is in use. The
            // device type then follows the discovered box, which re-runs SuggestName.
            if (UseDiscoveredHardware && e.PropertyName == nameof(DiscoveredDevices.SelectedItem))
            {
                BoxInfoModel? tmp = DiscoveredDevices.SelectedItem?.Item;
                if (tmp is not null)
                    DeviceType = tmp.DeviceType;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // disposedValue makes repeated Dispose calls do nothing.
            if (!disposedValue)
            {
                if (disposing)
                {
                    DiscoveredDevices.PropertyChanged -= DiscoveredDevices_PropertyChanged;
                    DiscoveredDevices.Dispose();
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        public DeviceType DeviceType
        {
            get => _deviceType;
            set
            {
                // An unchanged value skips both the suggestion and the notification.
                if (_deviceType != value)
                {
                    _deviceType = value;
                    // Suggesting first means ObjectId's change notification is raised before
                    // DeviceType's.
                    SuggestName();
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Gets and sets the selected item of the profile list
        /// </summary>
        public CheckItemModel<DeviceProfile> SelectedItem
        {
            get => _selectedItem;
            set
            {
                if (_selectedItem != value)
                {
                    _selectedItem = value;
                    NotifyPropertyChanged();
                }

                // Runs even when the same item is assigned again, so reassigning re-syncs
                // DeviceType with the profile. A null selection falls back to GenericDevice.
                if (_selectedItem != null)
                    DeviceType = SelectedItem.Item.DeviceType;
                else
                    DeviceType = DeviceType.GenericDevice;

            }
        }
    }
}
