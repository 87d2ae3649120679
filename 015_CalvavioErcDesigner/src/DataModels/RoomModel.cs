/*
 * Holds one room's folder location and its loaded configuration. Setting RoomPath derives the
 * history directory, the configuration file path and RoomDir, the last path segment.
 * SetConfiguration stores the resource and logic configurations and picks the organization.
 * CreateConfiguration bundles those same instances into a RoomConfiguration. The RoomName setter
 * writes the name back into the current resource configuration. RoomOrganizationNodeModel is a
 * tree node for the room organization, with separate Children and Subgroups collections.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using Calvavio.ErcBasics;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcDesigner.DataModels;

public class RoomModel : INotifyPropertyChanged
{
    private string _roomPath;
    private string _roomDir;

    public event PropertyChangedEventHandler? PropertyChanged;

    private void NotifyPropertyChanged([CallerMemberName] string propertyName = "") {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Replaced by SetConfiguration and ClearConfiguration.
    /// </summary>
    public CfgRoomOrganization RoomOrganization { get; set; } = new();

    /// <summary>
    /// The roomDir argument is the full folder path; passing it through the RoomPath setter
    /// computes the derived paths. Example: "C:\Rooms\Alpha" gives RoomDir "Alpha".
    /// </summary>
    public RoomModel(string roomDir, string roomName) {
        _roomName = roomName;
        RoomPath = roomDir;
    }

    private string _roomName;
    private string _historyDir;
    private string _configFilePath;
    private DateTime _lastModified;
    private ResourceConfiguration _resourceConfiguration;
    private LogicConfiguration _logicConfiguration;

    /// <summary>
    /// Organization precedence: the explicit argument, then the resource configuration's own
    /// organization, then a new empty one.
    /// </summary>
    public void SetConfiguration(ResourceConfiguration resourceConfiguration, LogicConfiguration logicConfiguration, CfgRoomOrganization? roomOrganization = null) {
        _resourceConfiguration = resourceConfiguration;
        _logicConfiguration = logicConfiguration;
        RoomOrganization = roomOrganization ?? resourceConfiguration.RoomOrganization ?? new CfgRoomOrganization();
        // Assigned to the field directly, so no RoomName change notification is raised here.
        _roomName = resourceConfiguration.RoomName;
    }

    /// <summary>
    /// Afterwards ResourceConfiguration and LogicConfiguration return null until the next
    /// SetConfiguration call.
    /// </summary>
    internal void ClearConfiguration() { _resourceConfiguration = null!; _logicConfiguration = null!; RoomOrganization = new(); }

    public ResourceConfiguration ResourceConfiguration => _resourceConfiguration;

    public LogicConfiguration LogicConfiguration => _logicConfiguration;

    /// <summary>
    /// The result shares the model's configuration objects rather than copies of them.
    /// </summary>
    public RoomConfiguration CreateConfiguration() {
        return new RoomConfiguration() {
            ResourceConfiguration = ResourceConfiguration,
            LogicConfiguration = LogicConfiguration,
            RoomOrganization = RoomOrganization
        };
    }

    public string HistoryDir => _historyDir;
    public string ConfigFilePath => _configFilePath;
    public string RoomName {
        get => _roomName;
        set {
            if (_roomName != value) {
                _roomName = value;
                NotifyPropertyChanged();
            }
            // Runs even when the name is unchanged, so every assignment also writes the name into
            // the current resource configuration.
            if (_resourceConfiguration is not null) _resourceConfiguration.RoomName = _roomName;
        }
    }

    public string RoomPath {
        get => _roomPath;
        set {
            if (_roomPath != value) {
                _roomPath = value;
                NotifyPropertyChanged();
            }
            // The derived paths are recomputed on every assignment, including assignments of the
            // same value.
            _historyDir = Path.Combine(_roomPath, BasicInfo.HistoryDir);
            _configFilePath = Path.Combine(_roomPath, BasicInfo.RoomConfigurationFileName);

            RoomDir = Path.GetFileName(_roomPath);
        }
    }

    public string RoomDir {
        get => _roomDir;
        set {
            if (_roomDir != value) {
                _roomDir = value;
                NotifyPropertyChanged();
            }
        }
    }

    public DateTime LastModified {
        get => _lastModified;
        set { if (_lastModified != value) { _lastModified = value; NotifyPropertyChanged(); } }
    }
}

/// <summary>
/// Node in the room organization tree; Id and Kind are fixed, while Name and Parent change only
/// through the internal methods.
/// </summary>
public sealed class RoomOrganizationNodeModel : INotifyPropertyChanged
{
    private string _name;

    internal RoomOrganizationNodeModel(string id, string name, RoomOrganizationNodeKind kind, RoomOrganizationNodeModel? parent = null) {
        Id = id;
        _name = name;
        Kind = kind;
        Parent = parent;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Id { get; }
    public RoomOrganizationNodeKind Kind { get; }
    public RoomOrganizationNodeModel? Parent { get; private set; }
    public ObservableCollection<RoomOrganizationNodeModel> Children { get; } = [];
    public ObservableCollection<RoomOrganizationNodeModel> Subgroups { get; } = [];

    public string Name => _name;

    internal void Rename(string name) {
        // Room nodes refuse Rename; SetName itself has no such check.
        if (Kind == RoomOrganizationNodeKind.Room) throw new InvalidOperationException("Room cannot be renamed.");
        SetName(name);
    }
    /// <summary>
    /// Raises Parent every time, even when the same parent is assigned again.
    /// </summary>
    internal void SetParent(RoomOrganizationNodeModel? parent) { Parent = parent; PropertyChanged?.Invoke(this, new(nameof(Parent))); }
    internal void SetName(string name) {
        if (_name == name) return;
        _name = name;
        PropertyChanged?.Invoke(this, new(nameof(Name)));
    }
}
