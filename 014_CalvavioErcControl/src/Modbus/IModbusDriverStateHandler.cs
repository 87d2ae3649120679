/*
 * Adds per-device Modbus connection state reports, keyed by device name, to the driver state
 * callbacks.
 */
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcControl.Modbus
{
    public interface IModbusDriverStateHandler : IDriverStateHandler
    {
        void ModbusDeviceConnectionStateChanged(string deviceName, DeviceConnectionState state);
    }
}
