/*
 * Plain node data read by DeviceModel; changes raise no notification.
 */
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcGameHost.Models;

public class DeviceNodeModel
{
    public string NodeId { get; set; }
    public string Name { get; set; }
    public DeviceConnectionState ConnectionState { get; set; }
}
