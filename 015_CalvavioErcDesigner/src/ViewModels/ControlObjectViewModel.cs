/*
 * Manages a room's position-control objects (actuators): it loads them from the room
 * configuration, saves them back, adds and deletes them, and filters the channel list for the
 * selected one. While the connection's test mode is Configured or TestOperational, a 250 ms
 * background timer sends the selected item's test command when that item has changed. Entering
 * either mode also forces a send for every item. The constructor subscribes to the shared
 * connection model, so test-mode changes drive the timer.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Threading;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.CoreConnection;
using Calvavio.ErcDesigner.DataModels;

namespace Calvavio.ErcDesigner.ViewModels;

public class ControlObjectViewModel : ResourceViewModelBase
{
    private readonly DispatcherTimer _updateTimer;
    private bool _updateBusy;

    public ControlObjectViewModel()
    {
        ConnectionService.Instance.ConnectionModel.PropertyChanged += ConnectionModel_PropertyChanged;
        // The timer runs on the dispatcher at Background priority, so its ticks run on the UI
        // thread.
        _updateTimer = new(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(250) };
        _updateTimer.Tick += UpdateTimer_Tick;
    }

    private async void UpdateTimer_Tick(object? sender, EventArgs e)
    {
        // Skips ticks while an earlier send is still awaiting, so sends for the selected item do
        // not overlap.
        if (_updateBusy) return;

        _updateBusy = true;
        try
        {
            if (SelectedItem is ControlObjectModel item)
                await item.SendTestCommandOnChangeAsync(force: false);
        }
        finally
        {
            // The flag is reset even if the send throws, so later ticks are not blocked.
            _updateBusy = false;
        }
    }

    private async void ConnectionModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ConnectionModel.TestMode))
            return;

        if (ConnectionService.Instance.ConnectionModel.TestMode == TestMode.Configured ||
            ConnectionService.Instance.ConnectionModel.TestMode == TestMode.TestOperational)
        {
            _updateTimer.Start();
            // force: true sends every item's current state whether or not it changed, one item
            // after another.
            foreach (var item in ItemCollection)
                await item.SendTestCommandOnChangeAsync(force: true);
        }
        else
        {
            _updateTimer.Stop();
        }
    }

    private readonly ObservableCollection<ControlObjectModel> _itemCollection = [];
    public ObservableCollection<ControlObjectModel> ItemCollection => _itemCollection;

    public override ResourceType ResourceType => ResourceType.Actuator;
    public override string ResourceCollectionName => "Position Controls";

    /// <summary>
    /// Shows nothing while no item is selected. A channel of the matching resource type is shown
    /// when it is unassigned, when it is assigned to the selected item, or when the unassigned-only
    /// preference is off.
    /// </summary>
    protected override void SetupFilter()
    {
        AvailableChannels.Filter = item =>
        {
            bool show = false;
            if (SelectedItem != null)
            {
                ControlObjectModel? selectedItem = SelectedItem as ControlObjectModel;
                if (item is DeviceChannelModel channel && channel.ResourceType == ResourceType)
                {
                    show = string.IsNullOrEmpty(channel.AssignedObjectId) ||
                           channel.AssignedObjectId == selectedItem.Id ||
                           RoomDirector.Instance.Preferences.ShowUnassignedChannelsOnly == false;
                }
            }
            return show;
        };
    }

    public override void SetRoom(RoomModel room)
    {
        foreach (var actuator in room.ResourceConfiguration.Actuators!)
        {
            _itemCollection.Add(new ControlObjectModel
            {
                Id = actuator.Id,
                Group = actuator.Group,
                Subgroup = actuator.Subgroup,
                DeviceChannel = RoomDirector.Instance.LinkDeviceChannel(actuator.DeviceId, actuator.ChannelId, actuator.Id, ResourceType.Actuator)
            });
        }
    }

    public override void CloseRoom()
    {
        _itemCollection.ClearOneByOne();
    }

    /// <summary>
    /// Replaces the whole Actuators array, in collection order. An item without a channel is saved
    /// with a null DeviceId and ChannelId 0.
    /// </summary>
    public override void SaveRoom(RoomModel currentRoom)
    {
        List<CfgActuator> actuators = [];
        foreach (var item in _itemCollection)
        {
            actuators.Add(new()
            {
                Id = item.Id,
                Group = item.Group,
                Subgroup = item.Subgroup,
                DeviceId = item.DeviceChannel?.Device?.Id,
                ChannelId = item.DeviceChannel?.Id ?? 0
            });
        }

        currentRoom.ResourceConfiguration.Actuators = actuators.ToArray();
    }

    /// <summary>
    /// The new item has no device channel yet. This method does not check the id for uniqueness.
    /// </summary>
    public ControlObjectModel NewItem(string objectId)
    {
        ControlObjectModel item = new()
        {
            Id = objectId
        };

        _itemCollection.Add(item);

        return item;
    }

    public void DeleteItem(ControlObjectModel item)
    {
        _itemCollection.Remove(item);
    }
}
