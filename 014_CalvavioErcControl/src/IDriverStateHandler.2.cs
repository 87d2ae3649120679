/*
 * Callbacks a driver uses to report input, output, controller status and connection changes, and
 * to get the numeric id of its handler.
 */
using Calvavio.ErcBasics;
using Calvavio.ErcControl.ErcBoxes;

namespace Calvavio.ErcControl;

public interface IDriverStateHandler
{
    void InputChanged(DeviceChannel channel, object value);

    void OutputChanged(DeviceChannel channel, object value);

    void ProcessControllerDependent(NodeStatus nodeStatus, byte[] status);

    void ConnectionStateChanged();

    int GetNumericId();
}
