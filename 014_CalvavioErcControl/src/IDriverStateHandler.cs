/*
 * Callbacks a box driver reports through. They cover input and output channel value changes, raw
 * status bytes for each controller node, connection changes, and the driver's numeric id.
 */
using Calvavio.ErcBasics.Types;
using Calvavio.ErcControl.ErcBoxes;

namespace Calvavio.ErcControl
{
    public interface IDriverStateHandler
    {
        void InputChanged(DeviceChannel channel, object value);

        void OutputChanged(DeviceChannel channel, object value);

        void ProcessControllerDependent(NodeStatus nodeStatus, byte[] status);

        void ConnectionStateChanged();

        int GetNumericId();
    }
}
