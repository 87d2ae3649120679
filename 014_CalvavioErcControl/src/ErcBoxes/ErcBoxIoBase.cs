/*
 * I/O box driver over a fixed number of addresses. The 1-based channel addresses become 0-based
 * slots in the configuration, in inbound state bytes and in outbound commands. Output calls record
 * the intended state on the channel even while commands are dropped for lack of configuration.
 * SendAllOutputStates replays those states once the configuration is acknowledged.
 */
using Calvavio.ErcBasics.Types;
using Calvavio.ExternalUdpInterface;

namespace Calvavio.ErcControl.ErcBoxes {
  public abstract class ErcBoxIoBase : ErcBoxBase {
    protected readonly int _numberOfAdresses;

    public ErcBoxIoBase(UdpBoxManager udpBoxManager, int numberOfAddresses) : base(udpBoxManager) {
      _numberOfAdresses = numberOfAddresses;
    }

    // Inbound message from box
    protected override void HandleUpdate(UdpBoxMessage message) {
      // Each input channel reads the byte at its own slot of Data, and InputChanged fires only
      // when that byte differs from CurrentState.
      var inputChannels = _channels.Where(c => c.ResourceType == ResourceType.DigitalIO || c.ResourceType == ResourceType.Input);
      foreach (var channel in inputChannels) {
        int zeroBasedIndex = channel.Address - 1;
        int state = message.Data[zeroBasedIndex];
        if (channel.CurrentState != state) {
          channel.CurrentState = message.Data[zeroBasedIndex];
          _driverStateHandler?.InputChanged(channel, state);
        }
      }
    }

    /// <summary>
    /// Values 0 and 1 use the one-byte SetLow and SetHigh commands; any other value sends SetOutput
    /// with the value as a 16-bit parameter.
    /// </summary>
    public override void SetOutput(DeviceChannel channel, int value) {
      var command = value == 0 
        ? BoxCommandType.SetLow 
        : (value == 1 ? BoxCommandType.SetHigh : BoxCommandType.SetOutput);
      SendCommand(command, channel.Address, value, 0);
      channel.CurrentState = value;
    }

    public override void Pulse(DeviceChannel channel, int value, TimeSpan duration) {
      var command = value == 0 ? BoxCommandType.PulseLow : BoxCommandType.PulseHigh;
      SendCommand(command, channel.Address, (ushort)duration.TotalMilliseconds, 0);
      // Records the level after the pulse, the opposite of the pulse value.
      channel.CurrentState = value == 0 ? 1 : 0;
    }

    public override void PulseTrain(DeviceChannel channel, TimeSpan durationHigh, TimeSpan durationLow) {
      SendCommand(BoxCommandType.PulseTrain, channel.Address, (ushort)durationHigh.TotalMilliseconds, (ushort)durationLow.TotalMilliseconds);
      channel.CurrentState = 0;
    }

    /// <summary>
    /// value is scaled to the builder's 10-bit range: 0.5 * 511 = 255.5 becomes 255, and the
    /// builder clamps to -512..511. CurrentState keeps value * int.MaxValue, which
    /// SendAllOutputStates divides back.
    /// </summary>
    public override void SetProportion(DeviceChannel channel, double value, TimeSpan transitionDuration) {
      short proportionValue = (short)(value * 511);
      SendCommand(BoxCommandType.SetProportion, channel.Address, proportionValue, (ushort)transitionDuration.TotalMilliseconds);
      channel.CurrentState = (int)(value * int.MaxValue);
    }

    /// <summary>
    /// Dropped while unconfigured. Data is the 0-based index followed by the payload; for example,
    /// address 3 with SetHigh gives [2, command byte].
    /// </summary>
    protected void SendCommand(BoxCommandType commandType, int channelAddress, int par1, int par2) {
      if (!_clientConfigured) {
        return;
      }

      int idx = channelAddress - 1;
      byte[] payload = CommandMessageBuilder.BuildCommandPayload(commandType, par1, par2, null);

      if (payload == null || payload.Length == 0) {
        Serilog.Log.Error("Command payload is invalid. CommandType={CommandType}", commandType);
        return;
      }

      byte[] data = [(byte)idx, .. payload];

      var request = new UdpBoxMessage {
        MessageType = UdpPacketMessageType.Command,
        Data = data
      };

      SendMessage(request);
    }

    protected override void SendAllOutputStates() {
      foreach (var channel in _channels) {
        if(channel.ResourceType == ResourceType.Output) {
          SetOutput(channel, channel.CurrentState ?? 0);
        }
        else if (channel.ResourceType == ResourceType.Actuator) {
          SetProportion(channel, (channel.CurrentState ?? 0) / 2147483647.0, TimeSpan.Zero);
        }
      }
    }


    /// <summary>
    /// One mode byte per address: Input 1, DigitalIO 2, Actuator 3, Output 4, and 0 for unused
    /// addresses or other types. Channels addressed beyond _numberOfAdresses are left out.
    /// </summary>
    protected override void SendConfiguration() {
      var packetData = new byte[_numberOfAdresses];
      foreach (var channel in _channels) {
        int zeroBasedIndex = channel.Address - 1;
        if (zeroBasedIndex <= _numberOfAdresses - 1) {
          byte channelMode = 0;
          switch (channel.ResourceType) {
            case ResourceType.Input:
              channelMode = 1;
              break;
            case ResourceType.DigitalIO:
              channelMode = 2;
              break;
            case ResourceType.Actuator:
              channelMode = 3;
              break;
            case ResourceType.Output:
              channelMode = 4;
              break;
          }
          packetData[zeroBasedIndex] = channelMode;
        }
      }

      var message = new UdpBoxMessage {
        MessageType = UdpPacketMessageType.Configuration,
        Data = packetData
      };
      SendMessage(message);
    }

  }
}
