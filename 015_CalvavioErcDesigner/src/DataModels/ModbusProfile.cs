/*
 * Modbus profile data: ModbusProfile holds the address base, the default byte and word order, and
 * a channel array. Each ModbusProfileChannel is a bindable per-channel mapping whose setters go
 * through SetField, so PropertyChanged fires only on a real change. ResourceType and DataArea also
 * notify the computed flags derived from them.
 */
using Calvavio.ErcBasics.Types;
using System.ComponentModel;

namespace Calvavio.ErcDesigner.DataModels;

public class ModbusProfile
{
    public string? Name { get; set; }
    public string? Title { get; set; }
    public bool IsBuiltIn { get; set; }
    public ModbusAddressBase AddressBase { get; set; }
    public ModbusByteOrder DefaultByteOrder { get; set; }
    public ModbusWordOrder DefaultWordOrder { get; set; }

    public override string ToString() => Title!;

    /// <summary>
    /// Defaults to an empty array rather than null, so enumerating a fresh profile needs no null
    /// check.
    /// </summary>
    public ModbusProfileChannel[] Channels { get; set; } = Array.Empty<ModbusProfileChannel>();
}

public class ModbusProfileChannel : INotifyPropertyChanged
{
    private int _channelAddress;
    public int ChannelAddress { get => _channelAddress; set => SetField(ref _channelAddress, value); }

    private ResourceType _resourceType;
    public ResourceType ResourceType
    {
        get => _resourceType;
        // UsesNormalizedRange reads ResourceType, so it is re-notified only when the value really
        // changed. Without this, bound views would show a stale flag.
        set { if (SetField(ref _resourceType, value)) NotifyPropertyChanged(nameof(UsesNormalizedRange)); }
    }

    private ModbusDataArea _dataArea;
    public ModbusDataArea DataArea
    {
        get => _dataArea;
        // UsesRegisters depends on DataArea and is re-notified the same way.
        set { if (SetField(ref _dataArea, value)) NotifyPropertyChanged(nameof(UsesRegisters)); }
    }

    private int _registerAddress;
    public int RegisterAddress { get => _registerAddress; set => SetField(ref _registerAddress, value); }

    private ModbusDataType _dataType;
    public ModbusDataType DataType { get => _dataType; set => SetField(ref _dataType, value); }

    private int _bitIndex = -1;
    public int BitIndex { get => _bitIndex; set => SetField(ref _bitIndex, value); }

    private double _rawValueAtZero;
    public double RawValueAtZero { get => _rawValueAtZero; set => SetField(ref _rawValueAtZero, value); }

    /// <summary>
    /// Together with RawValueAtZero defaulting to 0, a new channel starts with a raw range of 0 to
    /// 1.
    /// </summary>
    private double _rawValueAtFullScale = 1;
    public double RawValueAtFullScale { get => _rawValueAtFullScale; set => SetField(ref _rawValueAtFullScale, value); }

    public bool UsesRegisters => DataArea is ModbusDataArea.HoldingRegister or ModbusDataArea.InputRegister;
    public bool UsesNormalizedRange => ResourceType is ResourceType.Sensor or ResourceType.Actuator;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Compares with the default equality comparer. It returns true only when the stored value
    /// changed, which lets setters raise notifications for dependent properties.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        NotifyPropertyChanged(propertyName);
        return true;
    }

    private void NotifyPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
