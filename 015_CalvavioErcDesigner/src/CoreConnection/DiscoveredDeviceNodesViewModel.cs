/*
 * Turns the nodes listed in a device's hardware info into a sorted list of checkable items.
 * FillNodes rebuilds Items from the device's current HardwareInfo. It runs again whenever the
 * device reports a HardwareInfo change, and between rebuilds additions and removals in that
 * NodeList are mirrored through NodeList_CollectionChanged. Both paths pass each node through
 * MatchesFilter. It hides nodes the device already has and, when a node type was given, nodes of
 * any other type. Dispose detaches both event handlers.
 */
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcBasicsUi.Helpers;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Data;

namespace Calvavio.ErcDesigner.CoreConnection
{
    public class DiscoveredDeviceNodesViewModel : INotifyPropertyChanged, IDisposable
    {
        private readonly DeviceModel _deviceModel;
        /// <summary>
        /// Optional node type filter; null lets MatchesFilter accept every node type.
        /// </summary>
        private DeviceNodeType? _nodeType;
        private bool _noHardwareFound;
        private bool disposedValue;

        /// <summary>
        /// The hardware info whose NodeList this instance is subscribed to. It is kept apart from
        /// the device's HardwareInfo so the handler can still be detached from the old list after
        /// the device has switched to a new one.
        /// </summary>
        private BoxInfoModel _hardwareInfo;

        private string _manualNodeId;
        public string ChosenNodeId { get; set; }
        /// <summary>
        /// View over Items sorted first by Item.NodeType and then by Item.NodeId, while Items
        /// itself keeps insertion order.
        /// </summary>
        public ListCollectionView SortedItems { get; }
        public ObservableCollection<CheckItemModel<NodeInfoModel>> Items { get; private set; } =
            new ObservableCollection<CheckItemModel<NodeInfoModel>>();

        private CheckItemModel<NodeInfoModel> _selectedItem;
        public CheckItemModel<NodeInfoModel> SelectedItem
        {
            get => _selectedItem;
            set
            {
                if (_selectedItem == value)
                    return;

                _selectedItem = value;
                NotifyPropertyChanged(nameof(SelectedItem));
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public DeviceModel Device => _deviceModel;
        /// <summary>
        /// Reads the shared connection state each time it is read; no change notification is raised
        /// for it.
        /// </summary>
        public static bool IsConnected => ConnectionService.Instance.ConnectionModel.Connected;
        public DiscoveredDeviceNodesViewModel(DeviceModel deviceModel,
            DeviceNodeType? nodeType = null)
        {
            _deviceModel = deviceModel;
            _nodeType = nodeType;
            // SortedItems must exist before FillNodes runs, because FillNodes checks the first
            // item in sorted order.
            SortedItems = new ListCollectionView(Items);
            SortedItems.SortDescriptions.Add(new SortDescription("Item.NodeType", ListSortDirection.Ascending));
            SortedItems.SortDescriptions.Add(new SortDescription("Item.NodeId", ListSortDirection.Ascending));

            // The initial fill happens here, before the HardwareInfo subscription, so later
            // rebuilds come only from device property changes.
            FillNodes();
            _deviceModel.PropertyChanged += DeviceModel_PropertyChanged;
        }
        private void NodeList_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Only Add and Remove are handled; other actions such as Reset leave Items unchanged.
            switch (e.Action)
            {
                case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
                    var result = e.NewItems.Cast<NodeInfoModel>().Where(hw => MatchesFilter(hw)).ToArray();
                    ObservableCollectionHelper.AddMultiple(Items, result.Select(av => new CheckItemModel<NodeInfoModel>(av)
                    {
                        Name = av.NodeType.GetEnumName() + " - " + av.NodeId,
                    }));
                    break;
                case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
                    foreach (NodeInfoModel oldItem in e.OldItems)
                    {
                        // Finds the wrapper by comparing its Item with the removed node; a node
                        // the filter hid has no wrapper and is skipped.
                        var itemToRemove = Items.Where(x => x.Item == oldItem).FirstOrDefault();
                        if (itemToRemove != null)
                        {
                            Items.Remove(itemToRemove);
                        }
                    }
                    break;
            }
        }

        private void DeviceModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a HardwareInfo change triggers a rebuild; other device property changes are
            // ignored.
            if (e.PropertyName == "HardwareInfo")
            {
                FillNodes();
            }
        }
        private void FillNodes()
        {
            if (_hardwareInfo is not null)
            {
                // Detaching first keeps the handler from being attached twice when FillNodes runs
                // again for the same or a new hardware info.
                _hardwareInfo.NodeList.CollectionChanged -= NodeList_CollectionChanged;
            }

            _hardwareInfo = null;
            Items.Clear();

            if (_deviceModel.HardwareInfo is not null)
            {
                _hardwareInfo = _deviceModel.HardwareInfo;
                AddNodes();

                // On an empty list nothing is checked; otherwise the item with the lowest
                // NodeType, and among those the lowest NodeId, is checked.
                if (Items.Any())
                {
                    // Select the first node when they change.
                    SortedItems.Cast<CheckItemModel<NodeInfoModel>>().First().IsChecked = true;
                }

                _hardwareInfo.NodeList.CollectionChanged += NodeList_CollectionChanged;
            }
            else if (_hardwareInfo is not null)
            {
                _hardwareInfo.NodeList.CollectionChanged -= NodeList_CollectionChanged;
                _hardwareInfo = null;
            }
        }
        private void AddNodes()
        {
            var result = _deviceModel.HardwareInfo.NodeList.Where(hw => MatchesFilter(hw)).ToArray();
            ObservableCollectionHelper.AddRange(Items, result.Select(av => new CheckItemModel<NodeInfoModel>(av)
            {
                Name = av.NodeType.GetEnumName() + " - " + av.NodeId,
            }));
        }

        private bool MatchesFilter(NodeInfoModel nm)
        {
            // A node whose NodeId is already in the device's own NodeList is excluded whatever its
            // type. Example: the device holds node 3 and the hardware reports nodes 3 and 5 of the
            // filtered type, so only 5 is listed.
            if (_deviceModel.NodeList.Any(node => node.NodeId == nm.NodeId))
            {
                return false;
            }
            if (_nodeType.HasValue)
            {
                return nm.NodeType == _nodeType.Value;
            }
            return true;
        }

        public string ManualNodeId
        {
                get => _manualNodeId;
                set
                {
                    if (_manualNodeId != value)
                    {
                        _manualNodeId = value;
                        NotifyPropertyChanged(nameof(ManualNodeId));
                    }
                }
            }
        public bool NoHardwareFound
            {
                get => _noHardwareFound;
                set
                {
                    if (_noHardwareFound != value)
                    {
                        _noHardwareFound = value;
                        NotifyPropertyChanged(nameof(NoHardwareFound));
                    }
                }
            }
        protected virtual void Dispose(bool disposing)
        {
            // disposedValue makes every Dispose call after the first do nothing.
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Unsubscribing from the node list and the device stops both from calling back
                    // into this instance once it is disposed.
                    if (_hardwareInfo is not null)
                    {
                        _hardwareInfo.NodeList.CollectionChanged -= NodeList_CollectionChanged;
                    }
                    _deviceModel.PropertyChanged -= DeviceModel_PropertyChanged;
                }

                disposedValue = true;
            }
        }
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
    }
