/*
 * Pairs an object name with its device connection state for display.
 */
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcGameHost.Models
{
    public class StateInfoLine
    {
        public string? ObjectName { get; set; }

        public DeviceConnectionState State { get; set; }
    }
}
