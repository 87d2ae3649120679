/*
 * Holds one node's id, name, type, last reported state and channels. ErcBoxSBus builds it and
 * updates it from reports.
 */
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcControl.ErcBoxes
{
  public class NodeStatus
  {
    public string NodeId { get; set; } = null!;
    public string NodeName { get; set; } = null!;
    public DeviceNodeType NodeType { get; set; }
    public DeviceConnectionState State { get; set; }
    public DeviceChannel[] Channels { get; set; } = null!;
  }
}
