/*
 * Models one device and its nodes for data binding. The device's own ConnectionState is combined
 * with its nodes' states into an aggregate State by UpdateDeviceState. Each change to either value
 * raises PropertyChanged. GetStateInfo flattens the device and its nodes into display lines.
 */
using Calvavio.ErcBasics.Types;
using Calvavio.ErcGameHost.Helpers;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Calvavio.ErcGameHost.Models;

public class DeviceModel : INotifyPropertyChanged
{
    /// <summary>
    /// The display name is computed once from the id through TextHelper.AddSpacesInId, and
    /// deviceNodes becomes the node array.
    /// </summary>
    public DeviceModel(string id, DeviceNodeModel[] deviceNodes)
    {
        _id = id;
        _name = TextHelper.AddSpacesInId(id);
        _nodeList = deviceNodes;
    }

    public string Id => _id;

    public string Name => _name;

    public DeviceNodeModel[] NodeList => _nodeList;

    /// <summary>
    /// Builds a new array holding the old nodes plus the new one. State is not recomputed here; it
    /// changes only on the next UpdateDeviceState or ConnectionState assignment.
    /// </summary>
    internal void AddNode(DeviceNodeModel node) => _nodeList = [.. _nodeList, node];

    public event PropertyChangedEventHandler PropertyChanged;

    private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public DeviceConnectionState ConnectionState
    {
        get => _connectionState;
        // UpdateDeviceState runs on every assignment, even an unchanged one, so re-setting the
        // same value still picks up node state changes.
        set
        {
            if (value != _connectionState)
            {
                _connectionState = value;
                NotifyPropertyChanged(nameof(ConnectionState));
            }
            UpdateDeviceState();
        }
    }

    public DeviceConnectionState State
    {
        get => _state;
        private set
        {
            if (value != _state)
            {
                _state = value;
                NotifyPropertyChanged(nameof(State));
            }
        }
    }

    /// <summary>
    /// Node states refine State only while the device itself is Connected and has nodes; otherwise
    /// State copies the device's own state. Disconnected outranks Connecting: nodes [Connected,
    /// Connecting, Disconnected] yield Disconnected, and [Connected, Connecting] yield Connecting.
    /// </summary>
    internal void UpdateDeviceState()
    {
        if (_connectionState == DeviceConnectionState.Connected && NodeList.Length > 0)
        {
            if (NodeList.Any(n => n.ConnectionState == DeviceConnectionState.Disconnected))
            {
                State = DeviceConnectionState.Disconnected;
                return;
            }

            if (NodeList.Any(n => n.ConnectionState == DeviceConnectionState.Connecting))
            {
                State = DeviceConnectionState.Connecting;
                return;
            }

            State = DeviceConnectionState.Connected;
            return;
        }

        State = _connectionState;
    }

    /// <summary>
    /// The first line carries the device's own ConnectionState, not the aggregate State, and one
    /// line follows per node in array order.
    /// </summary>
    internal List<StateInfoLine> GetStateInfo()
    {
        var lines = new List<StateInfoLine>
        {
            new StateInfoLine { ObjectName = Name, State = ConnectionState }
        };
        lines.AddRange(NodeList.Select(node => new StateInfoLine { ObjectName = node.Name, State = node.ConnectionState }));
        return lines;
    }

    private readonly string _id;
    private readonly string _name;
    private DeviceConnectionState _state;
    private DeviceConnectionState _connectionState;
    private DeviceNodeModel[] _nodeList;
}
