/*
 * Declares one callback that receives the hardware id of a discovered device.
 */
namespace Calvavio.ErcControl
{
    public interface IControlEventService
    {
        void HandleDiscoveredDevice(string hardwareId);
    }
}
