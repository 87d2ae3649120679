/*
 * Configures a Modbus TCP gateway and keeps its channels in step with the driver. InitDriver finds
 * this gateway's own device entry and attaches a Modbus definition to each channel from the named
 * profile. It then creates the driver and starts it. While running, "CommandSequence" dispatches
 * of type ExecuteMacro call FlushCommands on the driver, and connection changes reported per
 * Modbus device are written as data point values. Start subscribes only after base.Start, and Stop
 * unsubscribes before base.Stop.
 */
using Calvavio.ErcBasics.Types;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcControl.Dispatcher;
using Calvavio.ErcControl.ErcBoxes;
using Calvavio.ErcControl.IoControl;
using Calvavio.ErcControl.Services;
using Calvavio.ErcPrimitives.Types;

namespace Calvavio.ErcControl.Modbus;

public sealed class ModbusGatewayDevice(
    UdpBoxManager udpBoxManager,
    GameInfoService gameInfoService,
    DriverFactory driverFactory)
    : IoDeviceBase(udpBoxManager, gameInfoService),
        ICommandSubscriber,
      IModbusDriverStateHandler
{
    public override void Start(ResourceConfiguration resourceConfiguration)
    {
        base.Start(resourceConfiguration);
        CommandDispatcher.Instance.Subscribe("CommandSequence", this);
    }

    public override void Stop()
    {
        CommandDispatcher.Instance.Unsubscribe("CommandSequence", this);
        base.Stop();
    }

    protected override void InitDriver(ResourceConfiguration resourceConfiguration)
    {
        // Single throws if no device, or more than one device, carries this gateway's Id.
        var gateway = resourceConfiguration.Devices.Single(device => device.Id == Id);
        _driverType = gateway.Type;
        // Channels are mapped before the driver is created and started.
        MapModbusChannels(gateway, resourceConfiguration.ModbusProfiles);
        // A configured port of 0 falls back to 502, the standard Modbus TCP port.
        _driver = driverFactory.Create(
            Calvavio.ErcPrimitives.Types.DeviceType.ModbusTcpGateway,
            new DriverSettings
            {
                IpAddress = gateway.IpAddress,
                Port = gateway.Port is 0 ? 502 : gateway.Port,
                NumericId = NumericId
            });
        StartDriver();
    }

    public void HandleCommand(DispatchableCommand command)
    {
        // Every other command type is ignored. The null check covers a driver that has not been
        // created yet.
        if (command.CommandType == CommandType.ExecuteMacro)
        {
            _driver?.FlushCommands();
        }
    }

    public void ModbusDeviceConnectionStateChanged(string deviceName, DeviceConnectionState state)
    {
        // The data point key joins gateway id and device name, e.g. gateway "gw1" and device
        // "pump" give "gw1.pump".
        DataPointManager.Instance.SetDataPointValue(Id + "." + deviceName, state);
    }

    private void MapModbusChannels(
        CfgDevice gateway,
        IEnumerable<CfgModbusProfile> profiles)
    {
        // Any channel that fails one of the lookups or range checks is logged and skipped, so its
        // Modbus definition is left unset.
        foreach (var channel in _channels)
        {
            // The device is matched by the channel's GroupName. With duplicate device names the
            // first one wins.
            var device = gateway.ModbusDevices.FirstOrDefault(item => item.Name == channel.GroupName);
            if (device is null)
            {
                Serilog.Log.Error("Modbus device not found for channel. GatewayId: {GatewayId}, ChannelId: {ChannelId}, DeviceName: {DeviceName}", Id, channel.Id, channel.GroupName);
                continue;
            }

            var profile = profiles.FirstOrDefault(item => item.Name == device.ProfileName);
            // The profile channel is matched by ChannelAddress against the channel's Address. A
            // missing profile short-circuits to null here.
            var profileChannel = profile?.Channels.FirstOrDefault(item => item.ChannelAddress == channel.Address);
            if (profile is null || profileChannel is null)
            {
                Serilog.Log.Error("Modbus profile channel not found. GatewayId: {GatewayId}, ChannelId: {ChannelId}, ProfileName: {ProfileName}", Id, channel.Id, device.ProfileName);
                continue;
            }

            // One-based profiles are shifted to the zero-based wire address, e.g. register 100
            // becomes 99. Zero-based addresses pass through unchanged.
            var protocolAddress = profileChannel.RegisterAddress -
                (profile.AddressBase == ModbusAddressBase.OneBased ? 1 : 0);
            // These range checks keep the byte and ushort casts below from truncating. A one-based
            // register 0 gives -1 and is rejected here.
            if (device.UnitId is < 0 or > byte.MaxValue ||
                protocolAddress is < 0 or > ushort.MaxValue)
            {
                Serilog.Log.Error("Invalid Modbus address. GatewayId: {GatewayId}, ChannelId: {ChannelId}, UnitId: {UnitId}, RegisterAddress: {RegisterAddress}", Id, channel.Id, device.UnitId, profileChannel.RegisterAddress);
                continue;
            }

            // Byte order and word order come from the profile defaults, so they are the same for
            // every channel of that profile.
            channel.Modbus = new ModbusChannelDefinition
            {
                UnitId = (byte)device.UnitId,
                ProtocolAddress = (ushort)protocolAddress,
                DataArea = profileChannel.DataArea,
                DataType = profileChannel.DataType,
                BitIndex = profileChannel.BitIndex,
                ByteOrder = profile.DefaultByteOrder,
                WordOrder = profile.DefaultWordOrder,
                RawValueAtZero = profileChannel.RawValueAtZero,
                RawValueAtFullScale = profileChannel.RawValueAtFullScale
            };
        }
    }
}
