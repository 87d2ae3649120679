/*
 * Batches encoded commands for one node and sends them as one compact UDP message prefixed with
 * the node id. Commands are sent when the 64-byte buffer would overflow, on FlushCommands, or on
 * the second Tick after the most recent command.
 */
using Calvavio.ExternalUdpInterface;
using System.Text;
using Serilog;

namespace Calvavio.ErcControl.ErcBoxes
{
  public class NodeCommandQueue
  {
    private const int cMaxCommandBufferSize = 64;

    private readonly string _nodeId;
    private readonly List<byte> _commandBuffer = [];
    private readonly Lock _syncRoot = new();
    private readonly Action<UdpBoxMessage> _sendAction;

    private int _tickCount;
    private bool _hasPending;

    public NodeCommandQueue(string nodeId, Action<UdpBoxMessage> sendAction) => (_nodeId, _sendAction) = (nodeId, sendAction);

    public string NodeId => _nodeId;

    public void QueueCommand(BoxCommandType commandType, int channelAddress, int par1, int par2, byte[] command)
    {
      if (channelAddress < 1 || channelAddress > 16)
      {
        Log.Error("Invalid channel address {ChannelAddress} for NodeId={NodeId}. Must be 1–16.",
          channelAddress, _nodeId);
        return;
      }

      var payload = CommandMessageBuilder.BuildCommandPayload(commandType, par1, par2, command);
      if (payload == null || payload.Length == 0)
      {
        Log.Error("Command payload is invalid. NodeId={NodeId}, CommandType={CommandType}",
          _nodeId, commandType);
        return;
      }

      var chByteIndex = channelAddress - 1;
      // The zero-based channel index goes into the high nibble of the first payload byte, and the
      // low nibble is kept. Address 3 gives 0x2_.
      payload[0] = (byte)(((chByteIndex & 0xF) << 4) | (payload[0] & 0xF));

      lock (_syncRoot)
      {
        // The queued commands are sent before the buffer would pass 64 bytes. A payload too large
        // on its own is then rejected, after that send.
        if ((_commandBuffer.Count + payload.Length) > cMaxCommandBufferSize)
          FlushInternal();

        if (payload.Length > cMaxCommandBufferSize)
        {
          Log.Error("Command too large ({Length} bytes) for NodeId={NodeId}. Skipped.",
            payload.Length, _nodeId);
          return;
        }

        _commandBuffer.AddRange(payload);
        // Each new command restarts the tick count, so sending waits two ticks after the latest
        // command.
        _tickCount = 0;
        _hasPending = true;
      }
    }

    public void FlushCommands()
    {
      // The flag is read without the lock, so an empty queue costs no locking.
      if (!_hasPending)
        return;

      lock (_syncRoot)
        FlushInternal();
    }

    public void Tick()
    {
      if (!_hasPending)
        return;

      lock (_syncRoot)
      {
        _tickCount++;
        if (_tickCount >= 2)
          FlushInternal();
      }
    }

    private void FlushInternal()
    {
      _tickCount = 0;
      _hasPending = false;

      if (_commandBuffer.Count <= 0)
        return;

      var nodeIdBytes = Encoding.ASCII.GetBytes(_nodeId);
      // A node id shorter than 4 bytes leaves zero padding in the prefix, and a longer one is cut
      // to 4.
      var message = new byte[4 + _commandBuffer.Count];

      Array.Copy(nodeIdBytes, 0, message, 0, Math.Min(4, nodeIdBytes.Length));
      _commandBuffer.CopyTo(0, message, 4, _commandBuffer.Count);

      var udpMessage = new UdpBoxMessage
      {
        MessageType = UdpPacketMessageType.CompactMessageForNode,
        Data = message
      };

      // The send runs while the lock is held, and the buffer is cleared only after it returns.
      _sendAction(udpMessage);
      _commandBuffer.Clear();
    }
  }
}
