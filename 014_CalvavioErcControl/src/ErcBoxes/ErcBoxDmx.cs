/*
 * DMX box driver: its configuration is an empty Configuration message, it has no inputs or output
 * states to replay, and each frame of channel values goes out as one ErcDmxOwl message.
 */
using Calvavio.ErcBasics.Types;
using Calvavio.ExternalUdpInterface;
using Serilog;

namespace Calvavio.ErcControl.ErcBoxes {
  internal class ErcBoxDmx : ErcBoxBase {

    public ErcBoxDmx(UdpBoxManager udpBoxManager) : base(udpBoxManager) {
    }
    /// <summary>
    /// A frame is sent only when Connected and exactly 512 bytes long; ErcDmxOwl is untracked, so
    /// each frame is sent once without acknowledgement.
    /// </summary>
    public override bool SendDmxValues(byte[] values) {
      if (ConnectionState != DeviceConnectionState.Connected) {
        return false;
      }
      if (values.Length != 512) {
        Log.Error("DmxValue size is not correct. Expected: {Expected}, Got: {Got}", 512, values.Length);
        return false;
      }
      UdpBoxMessage message = new UdpBoxMessage { 
        MessageType = UdpPacketMessageType.ErcDmxOwl, 
        Data = values 
      };
      SendMessage(message);
      return true;
    }

    protected override void HandleUpdate(UdpBoxMessage message) {
    }

    protected override void SendConfiguration() {
      UdpBoxMessage message = new UdpBoxMessage() {
        MessageType = UdpPacketMessageType.Configuration,
        Data = new byte[] {}
      };
      SendMessage(message);
    }

    protected override void SendAllOutputStates() {
    }
  }
}
