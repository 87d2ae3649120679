/*
 * Drives a bus box that carries several addressed nodes over UDP. Start groups the channels that
 * have a node id in two ways. It builds NodeStatus entries, used to parse reports and build
 * configuration. It also builds one NodeCommandQueue per node with outputs or actuators, used to
 * batch commands. Output calls queue commands through SendCommand. The queues are sent on
 * FlushCommands or by their Tick, called from ConnectionTickLogic. HandleUpdate decodes each
 * node's report by node type and raises InputChanged only when a value changes. RFID zero readings
 * are held back until the tick finds they lasted the debounce interval.
 */
using Microsoft.Extensions.Configuration;
using Calvavio.ErcBasics.Types;
using Calvavio.ExternalUdpInterface;
using System.Text;

namespace Calvavio.ErcControl.ErcBoxes
{
  public class ErcBoxSBus : ErcBoxBase
  {
    /// <summary>
    /// Layout constants for induced nodes. There are 4 base channel role bytes, then up to 6
    /// controller entries of 2 bytes from offset 4, giving 4 + 6 × 2 = 16 bytes.
    /// </summary>
    private const int    MultiNodeBaseChannelCount   = 4;
    private const int    MultiNodeConfigLength       = 16;
    private const int    MultiNodeControllerConfigOffset = 4;
    private const int    MultiNodeControllerConfigLength  = 2;
    private const int    MultiNodeMaxControllerCount = 6;

    /// <summary>
    /// How long an RFID reading must stay zero before 0 is reported.
    /// </summary>
    private readonly TimeSpan _zeroDebounceInterval;
    private NodeStatus[] _nodeStatusList = [];
    private NodeCommandQueue[] _nodeQueueList = [];

    public ErcBoxSBus(UdpBoxManager udpBoxManager, IConfiguration configuration)
      : base(udpBoxManager)
    {
      // Falls back to 200 ms when the setting is absent.
      var debounceMs = configuration.GetValue<int>("RfidPod:ZeroDebounceIntervalMs", 200);
      _zeroDebounceInterval = TimeSpan.FromMilliseconds(debounceMs);
    }

    public override void Start(IDriverStateHandler driverStateHandler, DeviceChannel[] channels)
    {
      // A null channel array counts as empty. Channels without a NodeId are dropped everywhere,
      // including from the base class's channel list.
      var filteredChannels = (channels ?? []).Where(x => !string.IsNullOrEmpty(x.NodeId)).ToArray();

      // The grouping key includes GroupName, so one node id listed under two group names yields
      // two NodeStatus entries.
      _nodeStatusList = filteredChannels.GroupBy(channel => new
        {
          channel.NodeId,
          channel.NodeType,
          channel.GroupName
        })
        .Select(group => new NodeStatus
        {
          NodeId = group.Key.NodeId,
          NodeType = group.Key.NodeType,
          NodeName = group.Key.GroupName,
          Channels = [.. group]
        })
        .ToArray();

      // Only nodes with Output or Actuator channels get a queue. Each queue sends through
      // SendMessage, tagged with its own node id.
      _nodeQueueList = filteredChannels
        .Where(ch => ch.ResourceType is ResourceType.Output or ResourceType.Actuator)
        .GroupBy(channel => new { channel.NodeId, channel.NodeType })
        .Select(group => new NodeCommandQueue(group.Key.NodeId,
          message => SendMessage(message, group.Key.NodeId)))
        .ToArray();

      base.Start(driverStateHandler, filteredChannels);
    }

    public override void Stop()
    {
      base.Stop();
      _nodeStatusList = [];
    }

    public override void FlushCommands()
    {
      foreach (var queue in _nodeQueueList)
        queue.FlushCommands();
    }

    // Parses a node state report. Each node block has a 4-byte ASCII nodeId, a 1-byte connection
    // state and a 1-byte body length, followed by the body whose layout depends on the node type.
    protected override void HandleUpdate(UdpBoxMessage message)
    {
      // Each block needs at least 6 header bytes: 4 for the id, 1 for state and 1 for length. For
      // example, a 10-byte message with a 4-byte body is one full block, and the loop then ends at
      // idx 10.
      var idx = 0;
      while (idx + 4 + 1 + 1 <= message.Data.Length)
      {
        var nodeId = Encoding.ASCII.GetString(message.Data, idx, 4);
        idx += 4;
        // The raw state byte is cast straight to the enum.
        var type = (DeviceConnectionState)message.Data[idx];
        idx += 1;
        var nodeStatusByteCount = message.Data[idx];
        idx += 1;

        // A body that runs past the end of the message stops parsing the rest of the message.
        if (idx + nodeStatusByteCount > message.Data.Length)
          break;

        var status = _nodeStatusList.FirstOrDefault(ns => ns.NodeId == nodeId);
        if (status != null)
        {
          // The data point is written only when the node's state changes.
          if (status.State != type)
          {
            status.State = type;
            DataPointManager.Instance.SetDataPointValue($"{Name}.{status.NodeName}", type);
          }

          switch (status.NodeType)
          {
            case DeviceNodeType.RFID4Reader:
              // The body starts with a 32-bit ID in machine byte order. Every channel of the
              // reader receives the same value.
              if (nodeStatusByteCount < 4)
                break;
              foreach (var channel in status.Channels)
              {
                var value = BitConverter.ToInt32(message.Data, idx);
                UpdateRfidChannelState(channel, value);
              }
              break;

            // The body is one input bit byte followed by 16-bit sensor values. The sensor at
            // address n sits at body offset 1 + 2(n − 1). With a body length of 5 there are (5 −
            // 1) / 2 = 2 sensors, and address 2 reads body bytes 3–4.
            case DeviceNodeType.OneByteChase:
              if (nodeStatusByteCount < 1)
                break;
              var statusOneByte = message.Data[idx];
              ProcessInputBits(status, statusOneByte);
              var afterStatusOneByte = idx + 1;
              var sensorCountOneByte = (nodeStatusByteCount - 1) / 2;
              foreach (var channel in status.Channels.Where(ch => ch.ResourceType == ResourceType.Sensor))
              {
                var indexOneByte = channel.Address - 1;
                var sensorOffsetOneByte = afterStatusOneByte + (indexOneByte * 2);
                if (indexOneByte >= 0 && indexOneByte < sensorCountOneByte &&
                    sensorOffsetOneByte + 1 < message.Data.Length)
                {
                  var value = BitConverter.ToInt16(message.Data, sensorOffsetOneByte);
                  UpdateChannelState(channel, value);
                }
              }
              break;

            case DeviceNodeType.EightInputByte:
              if (nodeStatusByteCount < 1)
                break;
              var inputByte = message.Data[idx];
              ProcessInputBits(status, inputByte);
              break;

            // The low nibble holds input bits for addresses 1–4. Each set bit of the high nibble
            // announces one 16-bit analog value, and the values follow in ascending address order.
            // Status 0x52 sets input 2 high. Its high nibble 5 means values for addresses 1 and 3
            // in body bytes 1–2 and 3–4.
            case DeviceNodeType.InducedNode1:
            case DeviceNodeType.InducedNode2:
            case DeviceNodeType.InducedNode3:
              if (nodeStatusByteCount >= 1)
              {
                var statusByte = message.Data[idx];
                var lowNibble = (byte)(statusByte & 0x0F);
                ProcessInputBits(status, lowNibble);

                var highNibble = (byte)((statusByte >> 4) & 0x0F);
                var offset = idx + 1;

                var sensorChannels = status.Channels
                  .Where(ch => ch.ResourceType == ResourceType.Sensor)
                  .OrderBy(ch => ch.Address)
                  .ToList();

                for (var analogIndex = 0; analogIndex < MultiNodeBaseChannelCount; analogIndex++)
                {
                  if ((highNibble & (1 << analogIndex)) == 0) continue;
                  if (offset + 1 >= message.Data.Length) break;

                  var value = BitConverter.ToInt16(message.Data, offset);
                  offset += 2;
                  var address = analogIndex + 1;
                  var channel = sensorChannels.FirstOrDefault(c => c.Address == address);
                  if (channel != null)
                    UpdateChannelState(channel, value);
                }

                // Bytes left in the body after the analog values go to the handler as
                // controller-dependent data. If the analog values consumed the whole body, the
                // length is zero or negative and nothing is passed.
                var trailingLength = idx + nodeStatusByteCount - offset;
                if (trailingLength > 0)
                {
                  var controllerDependent = new byte[trailingLength];
                  Array.Copy(message.Data, offset, controllerDependent, 0, trailingLength);
                  _driverStateHandler?.ProcessControllerDependent(status, controllerDependent);
                }
              }
              break;
          }
        }

        // The index advances by the declared body length whether or not the node id is known, so
        // unknown nodes are skipped cleanly.
        idx += nodeStatusByteCount;
      }
    }

    public override void ConnectionTickLogic()
    {
      base.ConnectionTickLogic();

      // Software debounce: once a zero reading has lasted for the debounce interval, report 0.
      var now = DateTime.UtcNow;
      // Commits a debounced zero. With the 200 ms default, a zero first seen at time t is reported
      // on the first tick at or after t + 200 ms. A non-zero reading before then cancels it in
      // UpdateRfidChannelState.
      foreach (var channel in _channels.Where(ch => ch.NodeType == DeviceNodeType.RFID4Reader))
      {
        if (channel.ZeroDetectedAt is { } zeroAt && now - zeroAt >= _zeroDebounceInterval)
        {
          channel.CurrentState = 0;
          channel.ZeroDetectedAt = null;
          _driverStateHandler?.InputChanged(channel, 0);
        }
      }

      // Queues are ticked after the debounce, so a queue flushes on its second tick after its last
      // command.
      foreach (var queue in _nodeQueueList)
        queue.Tick();
    }

    private void UpdateRfidChannelState(DeviceChannel ch, int value)
    {
      // Nothing to do when the value repeats and no zero is pending.
      if (value == ch.CurrentState && ch.ZeroDetectedAt == null)
        return;

      // A zero never changes CurrentState here. Repeated zeros keep the time of the first one, so
      // the interval counts from the first zero.
      if (value == 0)
      {
        // First 0 after a non-zero ID: arm the timer and hold CurrentState at the last non-zero ID.
        if (ch.ZeroDetectedAt == null)
          ch.ZeroDetectedAt = DateTime.UtcNow;
      }
      else
      {
        // Non-zero ID arrived: clear the timer and emit the new ID.
        ch.ZeroDetectedAt = null;
        // A non-zero value equal to the current one only cancels the pending zero and raises no
        // event.
        if (value != ch.CurrentState)
        {
          ch.CurrentState = value;
          _driverStateHandler?.InputChanged(ch, value);
        }
      }
    }

    /// <summary>
    /// Raises InputChanged only when the stored state differs, so repeated reports are silent.
    /// </summary>
    private void UpdateChannelState(DeviceChannel ch, int value)
    {
      var newState = value;
      if (newState != ch.CurrentState)
      {
        ch.CurrentState = newState;
        _driverStateHandler?.InputChanged(ch, value);
      }
    }

    private void ProcessInputBits(NodeStatus nodeStatus, byte statusByte)
    {
      foreach (var channel in nodeStatus.Channels)
      {
        if (channel.ResourceType != ResourceType.Input)
          continue;

        // Address 1 maps to bit 0 and address 8 to bit 7. Only Input channels read from the byte.
        var index = channel.Address - 1;
        var bit = (ushort)((statusByte >> index) & 0x1);
        UpdateChannelState(channel, bit);
      }
    }

    public override void SetOutput(DeviceChannel channel, int value)
    {
      // Values 0 and 1 become SetLow and SetHigh. Any other value is sent as SetOutput carrying
      // the value.
      BoxCommandType type;
      if (value == 0)
        type = BoxCommandType.SetLow;
      else if (value == 1)
        type = BoxCommandType.SetHigh;
      else
        type = BoxCommandType.SetOutput;

      SendCommand(type, channel.NodeId, channel.Address, value, 0);
      // CurrentState is set even when SendCommand drops the command. SendAllOutputStates resends
      // this stored value.
      channel.CurrentState = value;
    }

    public override void Pulse(DeviceChannel channel, int value, TimeSpan duration)
    {
      // The duration goes in milliseconds as par1. The stored state is the level after the pulse,
      // opposite to the pulsed level.
      var commandType = value == 0 ? BoxCommandType.PulseLow : BoxCommandType.PulseHigh;
      SendCommand(commandType, channel.NodeId, channel.Address, (ushort)duration.TotalMilliseconds, 0);
      channel.CurrentState = value == 0 ? 1 : 0;
    }

    public override void PulseTrain(DeviceChannel channel, TimeSpan durationHigh, TimeSpan durationLow)
    {
      SendCommand(BoxCommandType.PulseTrain, channel.NodeId, channel.Address, (ushort)durationHigh.TotalMilliseconds,
        (ushort)durationLow.TotalMilliseconds);
      channel.CurrentState = 0;
    }

    public override void SetProportion(DeviceChannel channel, double value, TimeSpan transitionDuration)
    {
      // The command carries the proportion scaled to 511, so 0.5 gives 255. CurrentState stores it
      // scaled to int.MaxValue, so 0.5 gives 1073741823, and SendAllOutputStates divides that
      // back.
      var proportionValue = (short)(value * 511);
      SendCommand(BoxCommandType.SetProportion, channel.NodeId, channel.Address, proportionValue, (ushort)transitionDuration.TotalMilliseconds);
      channel.CurrentState = (int)(value * int.MaxValue);
    }

    public override void ExecuteCommand(DeviceChannel channel, byte[] command)
    {
      SendCommand(BoxCommandType.ExecuteCommand, channel.NodeId, channel.Address, 0, 0, command);
    }

    protected void SendCommand(BoxCommandType commandType, string nodeId, int channelAddress, int par1, int par2,
                               byte[]? command = null)
    {
      // Commands are dropped while _clientConfigured is false. Nothing is queued for later.
      if (!_clientConfigured)
        return;

      // A node without a queue, meaning one with no outputs or actuators, silently drops the
      // command.
      var queue = _nodeQueueList.FirstOrDefault(n => n.NodeId == nodeId);
      queue?.QueueCommand(commandType, channelAddress, par1, par2, command);
    }

    protected override void SendAllOutputStates()
    {
      foreach (var channel in _channels)
      {
        // Outputs never set are sent as 0. Actuators are resent only if they hold a stored state.
        if (channel.ResourceType == ResourceType.Output)
          SetOutput(channel, channel.CurrentState ?? 0);
        else if (channel.ResourceType == ResourceType.Actuator)
        {
          if (channel.CurrentState.HasValue)
            SetProportion(channel, channel.CurrentState.Value / (double)int.MaxValue, TimeSpan.Zero);
        }
      }
    }

    /// <summary>
    /// Each node adds up to 4 ASCII id bytes, its type byte, a body length byte and the body, all
    /// joined into one message.
    /// </summary>
    protected override void SendConfiguration()
    {
      var allBoxConfigBody = new List<byte>();

      foreach (var node in _nodeStatusList)
      {
        var nodeIdBytes = Encoding.ASCII.GetBytes(node.NodeId);
        var nodeIdLen = Math.Min(nodeIdBytes.Length, 4);
        allBoxConfigBody.AddRange(nodeIdBytes[..nodeIdLen]);
        allBoxConfigBody.Add((byte)node.NodeType);

        var nodeBody = BuildNodeConfiguration(node);

        allBoxConfigBody.Add((byte)nodeBody.Length);
        allBoxConfigBody.AddRange(nodeBody);
      }

      var messageToBox = new UdpBoxMessage
      {
        MessageType = UdpPacketMessageType.MultiNodeConfiguration,
        Data = allBoxConfigBody.ToArray()
      };

      SendMessage(messageToBox, null);
    }

    private static byte[] BuildNodeConfiguration(NodeStatus node)
    {
      // Induced nodes get a 16-byte body, OneByteChase 8 role bytes and EightInputByte 4. RFID
      // readers and other types get an empty body.
      return node.NodeType switch
      {
        DeviceNodeType.InducedNode1 or
        DeviceNodeType.InducedNode2 or
        DeviceNodeType.InducedNode3 => BuildMultiNodeConfig(node),
        DeviceNodeType.OneByteChase  => BuildFixedLengthChannelConfig(node, 8),
        DeviceNodeType.EightInputByte => BuildFixedLengthChannelConfig(node, 4),
        DeviceNodeType.RFID4Reader   => [],
        _                            => []
      };
    }

    private static byte[] BuildMultiNodeConfig(NodeStatus node)
    {
      // Bytes 0–3 are the role codes for addresses 1–4, and bytes 4–15 hold up to six (controller
      // id, variant id) pairs. Unused slots stay zero.
      var result = new byte[MultiNodeConfigLength];
      var baseConfig = BuildFixedLengthChannelConfig(node, MultiNodeBaseChannelCount);
      baseConfig.CopyTo(result, 0);

      // Controller id 0 is excluded. Controllers are ordered by the smallest channel Id among
      // their channels, and the variant comes from the first channel in each group. Only the first
      // six are kept, and both values are truncated to a byte.
      var controllers = node.Channels
        .Where(channel => channel.ControllerId != 0)
        .GroupBy(channel => channel.ControllerId)
        .OrderBy(group => group.Min(channel => channel.Id))
        .Select(group => new
        {
          ControllerId = group.Key,
          VariantId = group.First().VariantId
        })
        .Take(MultiNodeMaxControllerCount)
        .ToArray();

      for (var controllerIndex = 0; controllerIndex < controllers.Length; controllerIndex++)
      {
        // Controller index 2 lands at offset 4 + 2 × 2 = 8, using bytes 8 and 9.
        var configOffset = MultiNodeControllerConfigOffset + (controllerIndex * MultiNodeControllerConfigLength);
        result[configOffset] = (byte)controllers[controllerIndex].ControllerId;
        result[configOffset + 1] = (byte)controllers[controllerIndex].VariantId;
      }

      return result;
    }

    private static byte[] BuildFixedLengthChannelConfig(NodeStatus node, int channelCount)
    {
      // Role codes are sensor 1, input 2, actuator 3, output 4, and 0 otherwise. Addresses outside
      // 1..channelCount are skipped. If two channels share an address, the later one wins.
      var result = new byte[channelCount];
      foreach (var channel in node.Channels)
      {
        var index = channel.Address - 1;
        if (index < 0 || index >= channelCount)
          continue;

        result[index] = channel.ResourceType switch
        {
          ResourceType.Sensor => 1,
          ResourceType.Input => 2,
          ResourceType.Actuator => 3,
          ResourceType.Output => 4,
          _ => 0
        };
      }

      return result;
    }
  }
}
