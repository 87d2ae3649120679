/*
 * Tracks one device node placed in the design and whether real hardware backs it. Setting NodeId
 * decides HardwareAssigned, which drives both the assigned text and the discovery state.
 * UpdateHardwareInfo looks the id up in the connection model's box list and keeps a weak listener
 * on the matching node info, so changes there, or in the connection model itself, re-run
 * UpdateState. UpdateState derives NodeDiscoveryState from the assignment, the hub connection, the
 * test mode and the node info.
 */
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.CoreConnection;
using Calvavio.ErcDesigner.Services;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Calvavio.ErcDesigner.DataModels
{
    public class DeviceNodeModel : INotifyPropertyChanged
    {
        private readonly DeviceNodeType _nodeType;
        private readonly string _profileName;
        private string _nodeName;
        private string _nodeId;
        private bool _hardwareAssigned;
        private string _assignedText;
        private Types.DiscoveryState _nodeDiscoveryState;
        private NodeInfoModel _nodeInfo;
        private DeviceConnectionState _connectionState;

        public DeviceNodeType NodeType => _nodeType;
        public string ProfileName => _profileName;
        public static PreferencesViewModel Preferences => RoomDirector.Instance.Preferences;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public DeviceNodeModel(string profileName, DeviceNodeType nodeType)
        {
            _nodeType = nodeType;
            // A null profile name falls back to the profile registered for this node type; if
            // there is none, the name stays null.
            _profileName = profileName ?? ProfileManager.Instance.GetDeviceNodeProfile(nodeType)?.ProfileName;
            UpdateState();
            // The weak subscription recomputes the state on any connection model change without
            // the singleton's event keeping this model alive.
            WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>.AddHandler(ConnectionService.Instance.ConnectionModel, "PropertyChanged", ConnectionModel_PropertyChanged);
        }

        private void ConnectionModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            UpdateState();
        }

        public string NodeId
        {
            get { return _nodeId; }
            set
            {
                // The text is refreshed here with the new id while the assignment flag may still
                // hold its old value; if the flag then flips, its setter refreshes the text again.
                if (_nodeId != value)
                {
                    _nodeId = value;
                    NotifyPropertyChanged();
                    UpdateAssignedText();
                }
                // Runs even when the id is unchanged; null or empty means no hardware, so "" gives
                // false and "12" gives true.
                HardwareAssigned = !string.IsNullOrEmpty(_nodeId);
            }
        }

        public string NodeName
        {
            get { return _nodeName; }
            set
            {
                if (value != _nodeName)
                {
                    _nodeName = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Flipping the flag moves the discovery state into or out of Unassigned and sets or clears
        /// the assigned text.
        /// </summary>
        public bool HardwareAssigned
        {
            get { return _hardwareAssigned; }
            set
            {
                if (value != _hardwareAssigned)
                {
                    _hardwareAssigned = value;
                    NotifyPropertyChanged();
                    UpdateState();
                    UpdateAssignedText();
                }
            }
        }

        public NodeInfoModel NodeInfo
        {
            get { return _nodeInfo; }
            set
            {
                if (value != _nodeInfo)
                {
                    _nodeInfo = value;
                    NotifyPropertyChanged();
                    UpdateState();
                }
            }
        }

        public Types.DiscoveryState NodeDiscoveryState
        {
            get { return _nodeDiscoveryState; }
            set
            {
                if (value != _nodeDiscoveryState)
                {
                    _nodeDiscoveryState = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public string AssignedText
        {
            get { return _assignedText; }
            set
            {
                if (value != _assignedText)
                {
                    _assignedText = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public DeviceConnectionState ConnectionState
        {
            get { return _connectionState; }
            set
            {
                if (value != _connectionState)
                {
                    _connectionState = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public void UpdateHardwareInfo()
        {
            // Takes the first node across all boxes whose NodeId matches, or null when none does.
            NodeInfoModel nextHardware = ConnectionService.Instance.ConnectionModel.BoxInfoList.SelectMany(hw => hw.NodeList).FirstOrDefault(hw => hw.NodeId == _nodeId);

            // Listeners move only when the match is a different object, so the old node info stops
            // triggering state updates and the new one starts.
            if (!ReferenceEquals(_nodeInfo, nextHardware))
            {
                if (_nodeInfo != null)
                    PropertyChangedEventManager.RemoveHandler(_nodeInfo, HardwareInfo_PropertyChanged, string.Empty);

                NodeInfo = nextHardware;

                // The empty property name makes the handler fire for every property of the node
                // info, including IsIndicating, which UpdateState reads.
                if (_nodeInfo != null)
                    PropertyChangedEventManager.AddHandler(_nodeInfo, HardwareInfo_PropertyChanged, string.Empty);
            }

            // Recomputed even when the node info object is the same, since its contents may have
            // changed.
            UpdateState();
        }

        private void HardwareInfo_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            UpdateState();
        }

        /// <summary>
        /// No hardware gives Unassigned; a connected hub outside LiveOperational test mode gives
        /// NotDiscovered without node info, Indicating while it indicates, otherwise Discovered;
        /// every other case gives AssignedStateUnknown.
        /// </summary>
        private void UpdateState()
        {
            if (!HardwareAssigned)
            {
                NodeDiscoveryState = ErcDesigner.Types.DiscoveryState.Unassigned;
                return;
            }

            if (ConnectionService.Instance.HubConnector != null &&
                ConnectionService.Instance.HubConnector.ConnectionState == Calvavio.ErcCoreWebClient.HubConnectionState.Connected &&
                ConnectionService.Instance.ConnectionModel.TestMode != Calvavio.ErcDesigner.CoreConnection.TestMode.LiveOperational)
            {
                if (_nodeInfo == null)
                {
                    NodeDiscoveryState = ErcDesigner.Types.DiscoveryState.NotDiscovered;
                    return;
                }

                if (_nodeInfo.IsIndicating)
                {
                    NodeDiscoveryState = ErcDesigner.Types.DiscoveryState.Indicating;
                    return;
                }

                NodeDiscoveryState = ErcDesigner.Types.DiscoveryState.Discovered;
                return;
            }

            // Reached when the hub connector is missing or not connected, or when the test mode is
            // LiveOperational.
            NodeDiscoveryState = ErcDesigner.Types.DiscoveryState.AssignedStateUnknown;
        }

        /// <summary>
        /// For example, an assigned node with NodeId "7" yields "Node 7 is assigned.", and an
        /// unassigned node yields an empty string.
        /// </summary>
        private void UpdateAssignedText()
        {
            if (_hardwareAssigned)
            {
                AssignedText = $"Node {NodeId} is assigned.";
            }
            else
            {
                AssignedText = string.Empty;
            }

        }



    }
}
