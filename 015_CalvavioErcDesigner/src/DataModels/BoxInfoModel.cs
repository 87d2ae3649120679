/*
 * Describes one discovered device box for binding: its fixed id and device type, a list of its
 * nodes, and mutable network and version state. The id and type are set once in the constructor.
 * The profile name comes from ProfileManager for that device type and also serves as ToString.
 * Each setter raises a notice only on a real change, plus notices for the text properties built
 * from it, such as VersionText, OutdatedVersionText, IpAssignmentText and IpAddressLabel, so bound
 * labels stay current.
 */
using Calvavio.ErcDesigner.Services;
using Calvavio.ErcPrimitives.Types;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Calvavio.ErcDesigner.DataModels
{
    public class BoxInfoModel : INotifyPropertyChanged
    {
        private readonly DeviceType _deviceType;
        private readonly string _boxId;
        private readonly string _boxIdPretty;
        /// <summary>
        /// The collection instance never changes; callers add and remove nodes in it, and bindings
        /// follow through its collection events.
        /// </summary>
        private readonly ObservableCollection<NodeInfoModel> _nodeList = new ObservableCollection<NodeInfoModel>();

        private string _ip;

        private byte _boxInterfaceVersion;
        private string _applicationVersion;

        private bool _isOutdated;
        private bool _isLatestVersion;
        private bool _isIndicating;
        private bool _isSelected;
        private bool _isFixedIpAddress;

        public DeviceType DeviceType => _deviceType;

        public string BoxId => _boxId;

        public string BoxIdPretty => _boxIdPretty;

        public ObservableCollection<NodeInfoModel> NodeList => _nodeList;
        /// <summary>
        /// Looked up on every read; the null-conditional yields null instead of throwing when the
        /// lookup returns no profile for the device type.
        /// </summary>
        public string ProfileName => ProfileManager.Instance.GetDeviceProfile(_deviceType)?.ProfileName;

        public string IpAssignmentText => _isFixedIpAddress ? "Fixed" : "DHCP";

        /// <summary>
        /// Metro and Metro1 show a plain label; other types append the assignment, for example "IP
        /// Address - DHCP" when the address is not fixed.
        /// </summary>
        public string IpAddressLabel => _deviceType == DeviceType.Metro
            || _deviceType == DeviceType.Metro1
            ? "IP Address"
            : "IP Address - " + IpAssignmentText;

        public string VersionText
        {
            get
            {
                // Invariant culture keeps the number free of locale formatting.
                var interfaceVersion = _boxInterfaceVersion.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // Example: interface 3 and application "1.2.0" give "3 / 1.2.0"; a null or blank
                // application version leaves just "3".
                if (!string.IsNullOrWhiteSpace(_applicationVersion))
                {
                    return interfaceVersion + " / " + _applicationVersion;
                }
                return interfaceVersion;
            }
        }

        public string OutdatedVersionText
        {
            get
            {
                // Empty unless IsOutdated is set, so a bound label shows nothing for current
                // boxes.
                if (!_isOutdated)
                {
                    return string.Empty;
                }
                return "Version outdated. Please update.";
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the calling property's name; dependent properties pass their
        /// name explicitly.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Builds BoxIdPretty by splitting the id into two-character groups joined with colons; a
        /// null or empty id gives an empty string.
        /// </summary>
        public BoxInfoModel(string boxId, DeviceType deviceType)
        {
            _boxId = boxId;
            _deviceType = deviceType;
            if (string.IsNullOrEmpty(boxId))
            {
                _boxIdPretty = string.Empty;
            }
            else
            {
                var pairs = new System.Collections.Generic.List<string>();
                for (int i = 0; i < boxId.Length; i += 2)
                {
                    // Min keeps the last group at one character for odd lengths: "A1B2C3" becomes
                    // "A1:B2:C3", and "ABC" becomes "AB:C".
                    int length = Math.Min(2, boxId.Length - i);
                    pairs.Add(boxId.Substring(i, length));
                }
                _boxIdPretty = string.Join(":", pairs);
            }
        }

        /// <summary>
        /// Returns ProfileName, which can be null, so display code may get null here.
        /// </summary>
        public override string ToString()
        {
            return ProfileName;
        }

        public string Ip
        {
            get
            {
                return _ip;
            }
            set
            {
                // Ordinal string comparison; only a different address raises a notice.
                if (_ip != value)
                {
                    _ip = value;
                    NotifyPropertyChanged();
                }
            }
        }
        
        public bool IsIndicating
        {
            get
            {
                return _isIndicating;
            }
            set
            {
                if (_isIndicating != value)
                {
                    _isIndicating = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public byte BoxInterfaceVersion
        {
            get
            {
                return _boxInterfaceVersion;
            }
            set
            {
                if (_boxInterfaceVersion != value)
                {
                    _boxInterfaceVersion = value;
                    NotifyPropertyChanged();
                    // VersionText embeds this number, so it must be raised alongside.
                    NotifyPropertyChanged(nameof(VersionText));
                    NotifyPropertyChanged(nameof(OutdatedVersionText));
                }
            }
        }

        public string ApplicationVersion
        {
            get
            {
                return _applicationVersion;
            }
            set
            {
                if (_applicationVersion != value)
                {
                    _applicationVersion = value;
                    NotifyPropertyChanged();
                    NotifyPropertyChanged(nameof(VersionText));
                    NotifyPropertyChanged(nameof(OutdatedVersionText));
                }
            }
        }

        public bool IsOutdated
        {
            get => _isOutdated;
            set
            {
                if (_isOutdated != value)
                {
                    _isOutdated = value;
                    NotifyPropertyChanged();
                    NotifyPropertyChanged(nameof(VersionText));
                    NotifyPropertyChanged(nameof(OutdatedVersionText));
                }
            }
        }
        public bool IsLatestVersion
        {
            get => _isLatestVersion;
            set
            {
                if (_isLatestVersion != value)
                {
                    _isLatestVersion = value;
                    NotifyPropertyChanged();
                    NotifyPropertyChanged(nameof(VersionText));
                }
            }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                 if (_isSelected != value)
                {
                    _isSelected = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool IsFixedIpAddress
        {
            get => _isFixedIpAddress;
            set
            {
                if (_isFixedIpAddress != value)
                {
                    _isFixedIpAddress = value;
                    NotifyPropertyChanged();
                    // IpAddressLabel embeds IpAssignmentText for non-Metro types, so both are
                    // raised.
                    NotifyPropertyChanged(nameof(IpAssignmentText));
                    NotifyPropertyChanged(nameof(IpAddressLabel));
                }
            }
        }
    }
}
