/*
 * One display row pairing an object name with a connection state.
 */
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcGameHost.Models;

public class StateInfoLine
{
    public string ObjectName { get; set; }
    public DeviceConnectionState State { get; set; }
}
