/*
 * I/O box with twelve addresses; its behaviour comes from ErcBoxIoBase.
 */
namespace Calvavio.ErcControl.ErcBoxes {
  public class ErcBoxIo : ErcBoxIoBase {
    public ErcBoxIo(UdpBoxManager udpBoxManager) : base(udpBoxManager, 12) {
    }
  }
}
