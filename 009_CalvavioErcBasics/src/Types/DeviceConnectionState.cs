namespace Calvavio.ErcBasics.Types
{
    /// <summary>
    /// Connection state of a device, box or node. The numbers are the node-status byte of the
    /// box protocol; keep them.
    /// </summary>
    public enum DeviceConnectionState
    {
        Unknown = 0,
        Disconnected = 1,
        Connecting = 2,
        Connected = 3,
        Failing = 4
    }
}
