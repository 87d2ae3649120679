/*
 * Backs a dialog for adding a Modbus device under a gateway. It lists the room's Modbus profiles,
 * proposes a device name, and picks the lowest free unit id on that gateway. Changing SelectedItem
 * requests a name under the fixed "Modbus" key, with the gateway's device names as the collision
 * check. That name replaces DeviceName only while DeviceName is null or still the last suggestion.
 */
using Calvavio.ErcDesigner.DataModels;
using System.ComponentModel;
using Calvavio.ErcDesigner.Helpers;

namespace Calvavio.ErcDesigner.ViewModels
{
    public class CreateModbusDeviceViewModel : INotifyPropertyChanged
    {
        private readonly DeviceModel _gateway;
        private CheckItemModel<ModbusProfile> _selectedItem;
        internal const string CreationNameKey = "Modbus";
        private string? _suggestedName;
        private string? _creationName;

        public CreateModbusDeviceViewModel(DeviceModel gateway)
        {
            _gateway = gateway;
            Items = RoomDirector.Instance.ModbusProfileViewModel.ItemCollection.Select(profile => new CheckItemModel<ModbusProfile>(profile))
                .ToArray();
            // With no profiles, SelectedItem stays null because the setter returns early, so no
            // name is suggested.
            SelectedItem = Items.FirstOrDefault();
            if (SelectedItem != null)
            {
                SelectedItem.IsChecked = true;
            }
            UnitId = FindFirstAvailableUnitId();
            // The text starts equal to the numeric id. After this, the two are separate
            // auto-properties and are not kept in step.
            UnitIdText = UnitId.ToString();
        }

        public DeviceModel Gateway => _gateway;
        public CheckItemModel<ModbusProfile>[] Items { get; }

        public CheckItemModel<ModbusProfile> SelectedItem
        {
            get { return _selectedItem; }
            set
            {
                if (_selectedItem == value)
                {
                    return;
                }
                _selectedItem = value;
                var takeSuggestion = DeviceName == null || DeviceName == _suggestedName;
                _suggestedName = RoomDirector.Instance.CreationNames.Suggest(
                    NamingType,
                    "NewModbusDevice",
                    name => _gateway.ModbusDeviceList
                        .Any(item => item.Name == name));
                if (takeSuggestion)
                {
                    DeviceName = _suggestedName;
                }
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedItem)));
            }
        }

        internal string NamingType => CreationNameKey;

        public event PropertyChangedEventHandler? PropertyChanged;

        public string? DeviceName
        {
            get { return _creationName; }
            set
            {
                _creationName = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DeviceName)));
            }
        }

        public int UnitId { get; set; }
        public string UnitIdText { get; set; }

        private int FindFirstAvailableUnitId()
        {
            var used = _gateway.ModbusDeviceList.Select(device => device.UnitId).ToHashSet();
            // Ids are scanned from 1 to 255 in order, e.g. used ids {1, 2, 4} give 3. If all 255
            // are taken, the method returns 0.
            for (int i = 1; i <= 255; i++)
            {
                if (!used.Contains(i))
                {
                    return i;
                }
            }
            return 0;
        }
    }
}
