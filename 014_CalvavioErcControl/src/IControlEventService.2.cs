/*
 * Receives the hardware id of each newly discovered device.
 */
using Calvavio.Logging;

namespace Calvavio.ErcControl;

public interface IControlEventService
{
    void HandleDiscoveredDevice(string hardwareId);
}
