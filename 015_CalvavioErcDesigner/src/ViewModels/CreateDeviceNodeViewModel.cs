/*
 * Backs a dialog that creates a pod node on a device. The node type comes either from a checked
 * device-node profile or from a discovered node, and the dialog also names the node. A change of
 * NodeType, whether from profile selection or from a discovered node while UseDiscoveredHardware
 * is true, calls SuggestName. SuggestName replaces the name only when the user left it blank or
 * unchanged from the previous suggestion. Dispose detaches from the discovered-nodes view model
 * and disposes it.
 */
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.CoreConnection;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Services;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Calvavio.ErcDesigner.ViewModels;

public class CreateDeviceNodeViewModel : IDisposable, INotifyPropertyChanged
{
    private readonly DeviceModel _deviceModel;
    private bool disposedValue;
    private CheckItemModel<DeviceNodeProfile>? _selectedItem;
    private DeviceNodeType _nodeType;
    private string? _nodeName;
    private string? _suggestedName;
    public DiscoveredDeviceNodesViewModel DiscoveredNodes { get; private set; }
    public CheckItemModel<DeviceNodeProfile>[] Items { get; private set; }
    public string? NodeName { get => _nodeName; set { _nodeName = value; NotifyPropertyChanged(); } }

    private void SuggestName()
    {
        // This is evaluated before the new suggestion is made, so a typed name survives type
        // changes. For example, an untouched suggestion "IO-Pod" is replaced when the type
        // switches to RFID4Reader, but a typed "Door" is kept.
        bool shouldUpdate = string.IsNullOrWhiteSpace(NodeName) || NodeName == _suggestedName;
        // The key depends on the node type, and the predicate treats names already used by the
        // device's nodes as taken.
        _suggestedName = RoomDirector.Instance.CreationNames.Suggest($"Pod:{NodeType}", GetDefaultPodName(NodeType), name => _deviceModel.NodeList.Any(node => node.NodeName == name), false, false);
        if (shouldUpdate)
            NodeName = _suggestedName;
    }

    /// <summary>
    /// Multi_Pod, NonStandard and Unknown share "Multi-Pod". Any unlisted type gets "Pod".
    /// </summary>
    internal static string GetDefaultPodName(DeviceNodeType type) => type switch
    {
        DeviceNodeType.Controller12Ch => "IO-Pod",
        DeviceNodeType.RFID4Reader => "RFID-Pod",
        DeviceNodeType.ResourceController => "Control-Pod",
        DeviceNodeType.Multi_Pod or DeviceNodeType.NonStandard or DeviceNodeType.Unknown => "Multi-Pod",
        _ => "Pod"
    };

    public static PreferencesViewModel Preferences => RoomDirector.Instance.Preferences;

    public NodeInfoModel? SelectedNode { get; set; }
    public DeviceModel DeviceModel => _deviceModel;

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public bool UseDiscoveredHardware { get; set; } = true;

    public CreateDeviceNodeViewModel(DeviceModel deviceModel)
    {
        _deviceModel = deviceModel;
        DiscoveredNodes = new(_deviceModel);
        DiscoveredNodes.PropertyChanged += DiscoveredNodes_PropertyChanged;

        // Every profile becomes a check item. The first one is selected and checked, which sets
        // NodeType through the SelectedItem setter.
        Items = ProfileManager.Instance.DeviceNodeProfiles.Select(x => new CheckItemModel<DeviceNodeProfile>(x)).ToArray();
        SelectedItem = Items.FirstOrDefault();
        if (SelectedItem != null) SelectedItem.IsChecked = true;
        // Still needed: if the first profile's type equals the default NodeType, the setter sees
        // no change and makes no suggestion.
        SuggestName();
    }

    private void DiscoveredNodes_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Discovered nodes drive the type only while UseDiscoveredHardware is true.
        if (UseDiscoveredHardware && e.PropertyName == nameof(DiscoveredNodes.SelectedItem))
        {
            var nodeInfo = DiscoveredNodes.SelectedItem?.Item;
            if (nodeInfo != null)
            {
                NodeType = nodeInfo.NodeType;
            }
        }
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                DiscoveredNodes.PropertyChanged -= DiscoveredNodes_PropertyChanged;
                DiscoveredNodes?.Dispose();
            }
            // Setting this flag makes any later Dispose call do nothing.
            disposedValue = true;
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    public DeviceNodeType NodeType
    {
        get { return _nodeType; }
        set
        {
            // Only a real change re-suggests the name and notifies.
            if (_nodeType != value)
            {
                _nodeType = value;
                SuggestName();
                NotifyPropertyChanged();
            }
        }
    }

    public CheckItemModel<DeviceNodeProfile>? SelectedItem
    {
        get { return _selectedItem; }
        set
        {
            if (_selectedItem != value)
            {
                _selectedItem = value;
                NotifyPropertyChanged();
            }

            // Runs even when the selected item is unchanged, but NodeType acts only on a change. A
            // null selection maps to NonStandard.
            if(_selectedItem != null)
                NodeType = SelectedItem.Item.DeviceNodeType;
            else
                NodeType = DeviceNodeType.NonStandard;
        }
    }
}
