/*
 * One node reported by a discovered box: its id, node type and indicating flag.
 */
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcControl.ErcBoxes {
  public class DiscoveredNode {
    public string NodeId { get; set; }
    public DeviceNodeType NodeType { get; set; }
    public bool IsIndicating { get; set; }
  }
}
