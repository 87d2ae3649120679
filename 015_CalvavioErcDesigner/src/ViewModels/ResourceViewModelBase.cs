/*
 * Shared base for view models that edit one kind of resource in a room. Each subclass names its
 * ResourceType and implements how a room is loaded, saved and closed. Init must run first: it
 * builds AvailableChannels as a live-sorted view over the device channels and installs the filter.
 * That filter depends on the current selection, so changing SelectedItem refreshes the view before
 * the subclass's OnSelectedChanged hook runs.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Data;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;

namespace Calvavio.ErcDesigner.ViewModels;

public abstract class ResourceViewModelBase : INotifyPropertyChanged
{

    private ObjectModel? _selectedItem;
    private ICollectionView? _availableChannels;

    public abstract ResourceType ResourceType { get; }
    public abstract string ResourceCollectionName { get; }
    public abstract void SetRoom(RoomModel room);
    public abstract void SaveRoom(RoomModel room);
    public abstract void CloseRoom();
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public void Init()
    {
        // The view wraps the shared channel collection of RoomDirector.Instance.DeviceViewModel.
        // Live sorting re-sorts channels whose sort properties change.
        AvailableChannels = new ListCollectionView(RoomDirector.Instance.DeviceViewModel.ChannelCollection) { IsLiveSorting = true };
        // Channels are sorted by device id, and then by channel id within each device.
        AvailableChannels.SortDescriptions.Add(new SortDescription("Device.Id", ListSortDirection.Ascending));
        AvailableChannels.SortDescriptions.Add(new SortDescription("Id", ListSortDirection.Ascending));
        SetupFilter();
    }
    protected virtual void SetupFilter()
    {
        // The null-forgiving operator relies on Init having created AvailableChannels before this
        // runs. Subclasses that override this method are called at the same point.
        AvailableChannels!.Filter = item =>
        {
            // Channels of any other resource type never appear.
            if (item is not DeviceChannelModel channel || channel.ResourceType != ResourceType)
            {
                return false;
            }
            // Include assigned channels if they belong to the selected object, or always unless only unassigned channels are shown
            return string.IsNullOrEmpty(channel.AssignedObjectId) ||
                channel.AssignedObjectId == _selectedItem?.Id || !RoomDirector.Instance.Preferences.ShowUnassignedChannelsOnly;
        };
    }

    /// <summary>
    /// The filter reads the selection and the preference only when the view refreshes, so changes
    /// to either take effect only after this call.
    /// </summary>
    internal void RefreshChannelFilter()
    {
        AvailableChannels?.Refresh();
    }

    protected virtual void OnSelectedChanged() { }

    public ObjectModel? SelectedItem
    {
        get => _selectedItem;
        set
        {
            if (value != _selectedItem)
            {
                _selectedItem = value;
                NotifyPropertyChanged();
                // The refresh comes before OnSelectedChanged, so the subclass hook sees the
                // channel list that matches the new selection.
                RefreshChannelFilter();
                OnSelectedChanged();
            }
        }
    }

    public ICollectionView? AvailableChannels
    {
        get => _availableChannels;
        set
        {
            if (value != _availableChannels)
            {
                _availableChannels = value;
                NotifyPropertyChanged();
            }
        }
    }
}
