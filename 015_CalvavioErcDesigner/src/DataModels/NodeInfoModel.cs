/*
 * Bindable node entry. The box ID and node type are fixed at construction, and NodeId,
 * IsIndicating and IsSelected raise PropertyChanged only when their value changes. The profile
 * name is looked up through the ProfileManager singleton each time it is read.
 */
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.Services;
using System.ComponentModel;

namespace Calvavio.ErcDesigner.DataModels;

public class NodeInfoModel : INotifyPropertyChanged
{
    private readonly string _boxId;
    private readonly DeviceNodeType _nodeType;
    private string? _nodeId;

    private bool _isIndicating;
    private bool _isSelected;

    public string BoxId => _boxId;
    public DeviceNodeType NodeType => _nodeType;
    /// <summary>
    /// Recomputed on every read and null when no profile is found for the node type. It raises no
    /// change notification of its own.
    /// </summary>
    public string? ProfileName => ProfileManager.Instance.GetDeviceNodeProfile(_nodeType)?.ProfileName;

    public event PropertyChangedEventHandler? PropertyChanged;

    private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public NodeInfoModel(string boxId, DeviceNodeType nodeType)
    {
        _boxId = boxId;
        _nodeType = nodeType;
    }

    /// <summary>
    /// Null parts print as empty text, so a node with no profile and no ID shows " - ".
    /// </summary>
    public override string ToString()
    {
        return $"{ProfileName} - {_nodeId}";
    }

    public string? NodeId
    {
        get => _nodeId;
        set { if (_nodeId != value) { _nodeId = value; NotifyPropertyChanged(); } }
    }

    public bool IsIndicating
    {
        get => _isIndicating;
        set { if (_isIndicating != value) { _isIndicating = value; NotifyPropertyChanged(); } }
    }

    public bool IsSelected
    {
        get => _isSelected;
        set { if (_isSelected != value) { _isSelected = value; NotifyPropertyChanged(); } }
    }
}
