/*
 * Driver state handler that also receives per-device Modbus connection state.
 */
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcControl.Modbus;

public interface IModbusDriverStateHandler : IDriverStateHandler
{
    void ModbusDeviceConnectionStateChanged(string deviceName, DeviceConnectionState state);
}
