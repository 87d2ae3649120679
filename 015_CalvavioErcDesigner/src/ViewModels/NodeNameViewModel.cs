/*
 * Wraps a device model with its node name before editing; NodeName starts equal to
 * OriginalNodeName and can be changed, while the original and the device stay fixed.
 */
using Calvavio.ErcDesigner.DataModels;

namespace Calvavio.ErcDesigner.ViewModels;

public class NodeNameViewModel
{
    private readonly DeviceModel _deviceModel;
    private readonly string _originalNodeName;

    public DeviceModel DeviceModel => _deviceModel;
    public string OriginalNodeName => _originalNodeName;

    public string NodeName
    {
        get; set;
    }

    public NodeNameViewModel(DeviceModel deviceModel, string originalNodeName)
    {
        _deviceModel = deviceModel;
        _originalNodeName = originalNodeName;
        NodeName = _originalNodeName;
    }
}
