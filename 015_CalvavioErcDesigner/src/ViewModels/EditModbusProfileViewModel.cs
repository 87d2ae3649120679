/*
 * Edits a working copy of a Modbus device profile. The constructor copies the profile's settings
 * into fields and clones each channel into Channels, so edits stay local until ApplyChanges writes
 * them back. While the profile is new, Name follows Title through
 * ProfileIdentityValidation.CreateUniqueId, checked against the other profiles' names, until a
 * different Name is typed. Channel_PropertyChanged keeps each channel's data area, data type and
 * bit index in line with its resource type as the user edits. TryApplyChanges skips read-only
 * profiles and runs Validate before calling ApplyChanges, which copies the fields and fresh
 * channel clones back; ApplyChanges on its own does not validate.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Helpers;

namespace Calvavio.ErcDesigner.ViewModels
{
    public class EditModbusProfileViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Fixed set returned by ResourceTypes, whereas the other option properties return every
        /// value of their enum.
        /// </summary>
        private static readonly ResourceType[] _resourceTypes =
        [
            ResourceType.Input,
            ResourceType.Output,
            ResourceType.Sensor,
            ResourceType.Actuator
        ];

        private readonly ModbusProfile _profile;
        /// <summary>
        /// Names of all other profiles, compared case-insensitively, so "Pump" and "pump" clash;
        /// used both when generating a unique id and in Validate.
        /// </summary>
        private readonly HashSet<string> _otherIds;
        /// <summary>
        /// True only while Name should track Title; it starts as isNew and is cleared for good by
        /// any Name assignment that changes the value.
        /// </summary>
        private bool _generateIdFromTitle;
        private readonly bool _isReadonly;
        private string _name;
        private string _title;
        private ModbusAddressBase _addressBase;
        private ModbusByteOrder _defaultByteOrder;
        private ModbusWordOrder _defaultWordOrder;

        public ObservableCollection<ModbusProfileChannel> Channels { get; } = [];

        /// <summary>
        /// Derives inUse from whether any Modbus device of any room device carries this profile's
        /// name, and otherIds from every other profile's name; the edited profile is left out by
        /// reference, not by name.
        /// </summary>
        public EditModbusProfileViewModel(ModbusProfile profile, bool isNew)
            : this(profile, isNew,
                   RoomDirector.Instance.DeviceViewModel.ItemCollection.SelectMany(static device => device.ModbusDeviceList)
                       .Any(device => device.ProfileName == profile.Name),
                   RoomDirector.Instance.ModbusProfileViewModel.ItemCollection.Where(other => !ReferenceEquals(other, profile)).Select(static other => other.Name))
        {
        }

        internal EditModbusProfileViewModel(ModbusProfile profile, bool isNew, bool inUse, IEnumerable<string> otherIds)
        {
            _profile = profile;
            _otherIds = new HashSet<string>(otherIds, StringComparer.OrdinalIgnoreCase);
            _name = profile.Name;
            _title = profile.Title;
            _generateIdFromTitle = isNew;
            // A new profile gets an id generated from its title straight away, replacing whatever
            // profile.Name held.
            if (_generateIdFromTitle)
                _name = ProfileIdentityValidation.CreateUniqueId(_title, _otherIds);
            _addressBase = profile.AddressBase;
            _defaultByteOrder = profile.DefaultByteOrder;
            _defaultWordOrder = profile.DefaultWordOrder;
            // Only existing profiles can be read-only: an existing built-in or referenced profile
            // is locked, while a new one is editable even if the flags are set.
            _isReadonly = !isNew && (profile.IsBuiltIn || inUse);
            Header = "Modbus Device Profile Editor";

            // Built-in takes precedence over in-use when choosing the header suffix.
            if (profile.IsBuiltIn)
                Header += " [read-only mode] (built-in profile)";
            else if (inUse)
                Header += " [read-only mode] (profile is in use)";

            // Each channel is cloned and subscribed, so edits and automatic corrections touch only
            // the copies and the profile's own channels stay as they were until ApplyChanges.
            foreach (var sourceChannel in profile.Channels)
            {
                var channel = CloneChannel(sourceChannel);
                channel.PropertyChanged += Channel_PropertyChanged;
                Channels.Add(channel);
            }
        }

        public string Header { get; }
        public bool IsReadonly => _isReadonly;
        public static ResourceType[] ResourceTypes => _resourceTypes;
        public static IEnumerable<ModbusAddressBase> AddressBases => Enum.GetValues<ModbusAddressBase>();
        public static IEnumerable<ModbusByteOrder> ByteOrders => Enum.GetValues<ModbusByteOrder>();
        public static IEnumerable<ModbusWordOrder> WordOrders => Enum.GetValues<ModbusWordOrder>();
        public static IEnumerable<ModbusDataArea> DataAreas => Enum.GetValues<ModbusDataArea>();
        public static IEnumerable<ModbusDataType> DataTypes => Enum.GetValues<ModbusDataType>();

        public string Name
        {
            get => _name;
            // Assigning the value it already holds leaves title-to-id generation on; only a real
            // change turns it off.
            set { if (_name != value) { _generateIdFromTitle = false; SetField(ref _name, value); } }
        }

        public string Title
        {
            get => _title;
            set
            {
                SetField(ref _title, value);

                if (_generateIdFromTitle)
                    SetField(ref _name, ProfileIdentityValidation.CreateUniqueId(_title, _otherIds), nameof(Name));
            }
        }

        public ModbusAddressBase AddressBase
        {
            get => _addressBase;
            set => SetField(ref _addressBase, value);
        }

        public ModbusByteOrder DefaultByteOrder
        {
            get => _defaultByteOrder;
            set => SetField(ref _defaultByteOrder, value);
        }

        public ModbusWordOrder DefaultWordOrder
        {
            get => _defaultWordOrder;
            set => SetField(ref _defaultWordOrder, value);
        }

        /// <summary>
        /// Adds an output coil channel with the next free ERC address (highest plus one, or 1 when
        /// empty) and places its register right after the channel with the highest register
        /// address. Example: that channel at register 40 with Float32 takes two registers, so the
        /// new one gets 42; with no channels it gets 1 for OneBased and 0 otherwise.
        /// </summary>
        public ModbusProfileChannel AddChannel()
        {
            var lastChannelAddress = Channels.OrderBy(channel => channel.RegisterAddress).LastOrDefault();
            var channel = new ModbusProfileChannel
            {
                ChannelAddress = Channels.Count == 0 ? 1 : Channels.Max(item => item.ChannelAddress) + 1,
                ResourceType = ResourceType.Output,
                DataArea = ModbusDataArea.Coil,
                RegisterAddress = lastChannelAddress == null
                    ? AddressBase == ModbusAddressBase.OneBased ? 1 : 0
                    : lastChannelAddress.RegisterAddress + GetRegisterCount(lastChannelAddress),
                DataType = ModbusDataType.Boolean,
                BitIndex = -1,
                RawValueAtZero = 0,
                RawValueAtFullScale = 1
            };

            channel.PropertyChanged += Channel_PropertyChanged;
            Channels.Add(channel);
            return channel;
        }

        /// <summary>
        /// Reacts only to ResourceType or DataArea changes. Writable types (Output, Actuator) are
        /// moved off read-only areas, DiscreteInput to Coil and InputRegister to HoldingRegister;
        /// bit areas then force Boolean with BitIndex -1. If assigning DataArea raises
        /// PropertyChanged again, the handler re-enters and the second pass finds nothing left to
        /// change.
        /// </summary>
        private static void Channel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (sender is not ModbusProfileChannel channel ||
                e.PropertyName is not nameof(ModbusProfileChannel.ResourceType) and not nameof(ModbusProfileChannel.DataArea))
            {
                return;
            }

            if (channel.ResourceType is ResourceType.Output or ResourceType.Actuator)
            {
                channel.DataArea = channel.DataArea switch
                {
                    ModbusDataArea.DiscreteInput => ModbusDataArea.Coil,
                    ModbusDataArea.InputRegister => ModbusDataArea.HoldingRegister,
                    _ => channel.DataArea
                };
            }

            if (channel.DataArea is ModbusDataArea.Coil or ModbusDataArea.DiscreteInput)
            {
                channel.DataType = ModbusDataType.Boolean;
                channel.BitIndex = -1;
            }
        }

        /// <summary>
        /// Checks identity, then duplicate ERC addresses, then each channel in collection order,
        /// and stops at the first failure with its message; success returns an empty message.
        /// </summary>
        public bool Validate(out string errorMessage)
        {
            if (!ProfileIdentityValidation.Validate(Name, Title, _otherIds, out errorMessage))
                return false;

            var duplicateAddress = Channels.GroupBy(channel => channel.ChannelAddress).FirstOrDefault(group => group.Count() > 1);
            if (duplicateAddress != null)
            {
                errorMessage = $"ERC channel address {duplicateAddress.Key} is used more than once.";
                return false;
            }

            foreach (var channel in Channels)
            {
                if (channel.ChannelAddress < 1)
                {
                    errorMessage = "ERC channel addresses must start at 1.";
                    return false;
                }

                // Range check on the zero-based start plus the registers used. Example: Float32 at
                // zero-based 65535 needs 65535 + 2 - 1 = 65536, above ushort.MaxValue, so it
                // fails; a OneBased register of 0 gives -1 and fails too.
                var zeroBasedRegister = AddressBase == ModbusAddressBase.OneBased
                    ? channel.RegisterAddress - 1
                    : channel.RegisterAddress;
                // Coils and discrete inputs take one address whatever DataType says.
                var registerCount = channel.DataArea is ModbusDataArea.Coil or ModbusDataArea.DiscreteInput ? 1 : GetRegisterCount(channel);
                if (zeroBasedRegister < 0 || zeroBasedRegister + registerCount - 1 > ushort.MaxValue)
                {
                    errorMessage = $"Register address {channel.RegisterAddress} for ERC channel {channel.ChannelAddress} is outside the Modbus address range.";
                    return false;
                }

                if (channel.ResourceType is ResourceType.Output or ResourceType.Actuator && channel.DataArea is ModbusDataArea.DiscreteInput or ModbusDataArea.InputRegister)
                {
                    errorMessage = $"ERC channel {channel.ChannelAddress} is writable and cannot use the read-only {channel.DataArea} area.";
                    return false;
                }

                if (channel.DataArea is ModbusDataArea.Coil or ModbusDataArea.DiscreteInput)
                {
                    if (channel.DataType != ModbusDataType.Boolean)
                    {
                        errorMessage = $"ERC channel {channel.ChannelAddress} must use Boolean format for a coil or discrete input.";
                        return false;
                    }

                    if (channel.BitIndex != -1)
                    {
                        errorMessage = $"ERC channel {channel.ChannelAddress} cannot use a bit index for a coil or discrete input.";
                        return false;
                    }
                }
                else
                {
                    // A bit index counts across all registers of the value: a 32-bit type allows 0
                    // to 31, a 16-bit one 0 to 15, and -1 means no single bit is used.
                    var bitCount = GetRegisterCount(channel) * 16;
                    if (channel.BitIndex < -1 || channel.BitIndex > bitCount - 1)
                    {
                        errorMessage = $"Bit index for ERC channel {channel.ChannelAddress} must be -1 or between 0 and {bitCount - 1}.";
                        return false;
                    }
                }

                // Only sensors and actuators are scaled, and equal raw values at 0% and 100% would
                // leave no span to scale over.
                if (channel.ResourceType is ResourceType.Sensor or ResourceType.Actuator && channel.RawValueAtZero == channel.RawValueAtFullScale)
                {
                    errorMessage = $"The 0% and 100% raw values for ERC channel {channel.ChannelAddress} must be different.";
                    return false;
                }
            }

            errorMessage = string.Empty;
            return true;
        }

        /// <summary>
        /// A read-only profile counts as success with an empty message, yet nothing is written
        /// back.
        /// </summary>
        public bool TryApplyChanges(out string message)
        {
            message = string.Empty;
            if (IsReadonly)
                return true;
            if (!Validate(out message))
                return false;

            ApplyChanges();
            return true;
        }

        public void ApplyChanges()
        {
            if (IsReadonly)
                return;

            _profile.Name = Name;
            _profile.Title = Title;
            _profile.AddressBase = AddressBase;
            _profile.DefaultByteOrder = DefaultByteOrder;
            _profile.DefaultWordOrder = DefaultWordOrder;
            // Fresh clones, so later edits in this view model do not reach the profile's channels.
            _profile.Channels = Channels.Select(CloneChannel).ToArray();
        }

        /// <summary>
        /// UInt32, Int32 and Float32 span two 16-bit registers; every other data type takes one.
        /// </summary>
        private static int GetRegisterCount(ModbusProfileChannel channel)
        {
            return channel.DataType is ModbusDataType.UInt32 or ModbusDataType.Int32 or ModbusDataType.Float32 ? 2 : 1;
        }

        private static ModbusProfileChannel CloneChannel(ModbusProfileChannel channel)
        {
            return new ModbusProfileChannel
            {
                ChannelAddress = channel.ChannelAddress,
                ResourceType = channel.ResourceType,
                DataArea = channel.DataArea,
                RegisterAddress = channel.RegisterAddress,
                DataType = channel.DataType,
                BitIndex = channel.BitIndex,
                RawValueAtZero = channel.RawValueAtZero,
                RawValueAtFullScale = channel.RawValueAtFullScale
            };
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged only when the default equality comparer sees a change; callers
        /// may pass another property's name, as the Title setter does for Name.
        /// </summary>
        private void SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = "")
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
