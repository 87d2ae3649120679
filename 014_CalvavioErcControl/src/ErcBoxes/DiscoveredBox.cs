/*
 * Record of one box found by discovery: its identity, type, version byte, network address and
 * port, last discovery time and reported nodes. BoxId is set only in the constructor.
 */
using Calvavio.ErcBasics.Types;
using Calvavio.ErcPrimitives.Types;
using System.Net;

namespace Calvavio.ErcControl.ErcBoxes {
  public class DiscoveredBox {
    public string BoxId { get; private set; }
    public DeviceType BoxType { get; set; }
    public byte Version { get; set; }
    public bool IsFixedIpAddress { get; set; }
    public IPAddress IPAddress { get; set; }
    public int UpdPort { get; set; }
    public DateTime LastDiscovery { get; set; }
    public List<DiscoveredNode> DiscoveredNodes { get; set; } = new List<DiscoveredNode>();
    public bool IsIndicating { get; set; }

    public DiscoveredBox(string boxId) {
      BoxId = boxId;
    }
  }
}
