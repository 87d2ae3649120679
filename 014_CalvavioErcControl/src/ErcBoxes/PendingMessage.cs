/*
 * Record pairing a UDP box message with its message id, target node id, last send time and attempt
 * count.
 */
using Calvavio.ExternalUdpInterface;

namespace Calvavio.ErcControl.ErcBoxes
{
  public class PendingMessage
  {
    public UdpBoxMessage Message { get; set; } = null!;
    public ushort MessageId { get; set; }
    public string NodeId { get; set; } = null!;
    public DateTime LastSent { get; set; }
    public int Attempts { get; set; }
  }
}
