/*
 * Bindable Modbus device entry. The profile name and the optional profile are fixed at
 * construction, while Name, UnitId and ConnectionState raise PropertyChanged only when their value
 * actually changes.
 */
using Calvavio.ErcBasics.Types;
using System.ComponentModel;

namespace Calvavio.ErcDesigner.DataModels;

public class ModbusDeviceModel : INotifyPropertyChanged
{
    private readonly string _profileName;
    private readonly ModbusProfile? _profile;

    public ModbusDeviceModel(string profileName, ModbusProfile? profile = null)
    {
        _profileName = profileName;
        _profile = profile;
    }

    public string ProfileName => _profileName;
    /// <summary>
    /// Falls back to "Untitled profile" when no profile was given or its Title is null or
    /// whitespace.
    /// </summary>
    public string ProfileTitle => !string.IsNullOrWhiteSpace(_profile?.Title) ? _profile.Title! : "Untitled profile";

    private string? _name;
    public string? Name
    {
        get => _name;
        set { if (_name != value) { _name = value; NotifyPropertyChanged(); } }
    }

    private int _unitId;
    public int UnitId
    {
        get => _unitId;
        set { if (_unitId != value) { _unitId = value; NotifyPropertyChanged(); } }
    }

    private DeviceConnectionState _connectionState;
    public DeviceConnectionState ConnectionState
    {
        get => _connectionState;
        set { if (_connectionState != value) { _connectionState = value; NotifyPropertyChanged(); } }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling setter's property name, so each setter notifies under
    /// its own name.
    /// </summary>
    private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
