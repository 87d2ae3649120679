/*
 * Builds a sorted list of checkable items from the discovered boxes in the connection service's
 * BoxInfoList. The constructor fills Items once through MatchesFilter and checks the first item in
 * sorted order. It then subscribes to BoxInfoList so that later additions and removals are
 * mirrored in Items. MatchesFilter reads the current room's project type and the room's device
 * list each time it runs. Dispose removes the BoxInfoList subscription.
 */
using Calvavio.ErcBasicsUi.Helpers;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcPrimitives.Types;
using Calvavio.Logging;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics.X86;
using System.Timers;
using System.Windows.Data;
using System.Xml.Linq;

namespace Calvavio.ErcDesigner.CoreConnection
{
    public class DiscoveredDevicesViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Optional device type filter; null accepts every device type.
        /// </summary>
        private readonly DeviceType? _deviceType;
        private bool _noHardwareFound;
        private CheckItemModel<BoxInfoModel> _selectedItem;

        private bool disposedValue;
        public ListCollectionView SortedItems { get; }
        public ObservableCollection<CheckItemModel<BoxInfoModel>> Items { get; private set; } =
            new ObservableCollection<CheckItemModel<BoxInfoModel>>();

        public CheckItemModel<BoxInfoModel> SelectedItem
        {
            get => _selectedItem;
            set
            {
                if (_selectedItem != value)
                {
                    _selectedItem = value;
                    NotifyPropertyChanged(nameof(SelectedItem));
                }
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public static bool IsConnected => ConnectionService.Instance.ConnectionModel.Connected;
        public DiscoveredDevicesViewModel(DeviceType? deviceType = null)
        {
            _deviceType = deviceType;
            SortedItems = new ListCollectionView(Items);
            // SortedItems orders by Item.DeviceType and then Item.BoxId, while Items keeps
            // insertion order.
            SortedItems.SortDescriptions.Add(new SortDescription("Item.DeviceType", ListSortDirection.Ascending));
            SortedItems.SortDescriptions.Add(new SortDescription("Item.BoxId", ListSortDirection.Ascending));

            // The filter runs once per box as it enters. Boxes already listed are not rechecked
            // when the room or its devices change later.
            var result = ConnectionService.Instance.ConnectionModel.BoxInfoList.Where(hw => MatchesFilter(hw)).ToArray();
            ObservableCollectionHelper.AddMultiple(Items, result.Select(av => new CheckItemModel<BoxInfoModel>(av)));
            if (Items.Any())
            {
                // Select the first node when they change.
                SortedItems.Cast<CheckItemModel<BoxInfoModel>>().First().IsChecked = true;
            }

            // Subscribed only after the initial fill, so boxes present now are added once, by the
            // lines above.
            ConnectionService.Instance.ConnectionModel.BoxInfoList.CollectionChanged += HardwareInfoList_CollectionChanged;
        }
        private bool MatchesFilter(BoxInfoModel hw)
        {
            // In a GameHost project only GameHost boxes pass, before any other test runs.
            if (RoomDirector.Instance.CurrentRoom.ResourceConfiguration.ProjectType == ProjectType.GameHost)
            {
                if (hw.DeviceType != DeviceType.GameHost)
                {
                    return false;
                }
            }

            // A box whose BoxId is already the HardwareId of a device in the room is hidden.
            // Example: a device with HardwareId 7 exists and boxes 7 and 8 arrive, so only 8 is
            // listed.
            if (RoomDirector.Instance.DeviceViewModel.ItemCollection.Any(dv => dv.HardwareId == hw.BoxId))
            {
                return false;
            }
            if (_deviceType.HasValue)
            {
                return hw.DeviceType == _deviceType.Value;
            }
            return true;
        }
        private void HardwareInfoList_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
                    var result = e.NewItems.Cast<BoxInfoModel>().Where(hw => MatchesFilter(hw)).ToArray();
                    // Items added after construction get Name set from the DeviceType text.
                    ObservableCollectionHelper.AddRange(Items, result.Select(av => new CheckItemModel<BoxInfoModel>(av) { Name = av.DeviceType.ToString() }));
                    break;
                case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
                    foreach (BoxInfoModel oldItem in e.OldItems)
                    {
                        // Matched by comparing Item with the removed box; boxes the filter hid
                        // have no wrapper and are skipped.
                        var itemToRemove = Items.Where(x => x.Item == oldItem).FirstOrDefault();
                        if (itemToRemove != null)
                        {
                            Items.Remove(itemToRemove);
                        }
                    }
                    break;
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
            if (!disposedValue)
            {
                if (disposing)
                {
                    // BoxInfoList belongs to the shared connection model, so without this the
                    // singleton would keep calling this handler after disposal.
                    ConnectionService.Instance.ConnectionModel.BoxInfoList.CollectionChanged -= HardwareInfoList_CollectionChanged;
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
