/*
 * Drives a board over a connection without length prefixes by sending short byte commands and
 * decoding each reply according to the command it belongs to. Start adds a 50 ms poll timer: every
 * tick requests the digital inputs, and every fifth tick also requests four analog channels.
 * HandleReceivedMessage reads the first byte of the sent message to choose how to decode the
 * reply. It then pushes the values into the base class's input and output tables. SetOutput and
 * Pulse both go through SetPin, which remaps channel addresses to board pins.
 */
namespace Calvavio.ErcControl.RobotElectronics;

public class RobotElectronicsETH484(string ipAddress, int port) : RobotElectronicsBase(ipAddress, port, TcpMultiConnectInterface.CommunicationDirectionType.BothSynchronous, TcpMultiConnectInterface.EnLengthEncoding.NoLength)
{
    private const int cTickIntervalMs = 50;
    /// <summary>
    /// Five ticks of 50 ms give the quarter-second analog interval.
    /// </summary>
    private const int cAnalogTickCountMax = 5; // 1/4 second
    private int _analogTickCount = 0;
    private Timer _timer;

    public override void Start(IDriverStateHandler driverStateHandler, DeviceChannel[] channels)
    {
        base.Start(driverStateHandler, channels);
        _analogTickCount = 0;
        _timer = new Timer(PollTick, null, cTickIntervalMs, cTickIntervalMs);
    }

    public override void Stop()
    {
        base.Stop();
        _timer?.Dispose();
        _timer = null;
    }

    public override void HandleReceivedMessage(Stream receivedMessage, Stream sentMessage)
    {
        // The sent message is rewound so that its command byte, and its address byte where
        // present, can be read back.
        sentMessage.Position = 0;
        var action = (RobotElectronicsCommandsETH484)sentMessage.ReadByte();

        switch (action)
        {
            case RobotElectronicsCommandsETH484.DigitalActive:
            case RobotElectronicsCommandsETH484.DigitalInactive:
            {
                var address = sentMessage.ReadByte();
                // Undoes the remapping done in SetPin so the output is recorded under the channel
                // address: pin 11 becomes 3 and pin 3 becomes 11.
                if (address >= 9)
                {
                    address -= 8;
                }
                else
                {
                    address += 8;
                }

                // The output value is recorded only when the board answers with a zero byte.
                if (receivedMessage.ReadByte() == 0x00)
                {
                    var newValue = action == RobotElectronicsCommandsETH484.DigitalActive ? 1 : 0;
                    SetOutputValue(address, newValue);
                }
            }
                break;
            case RobotElectronicsCommandsETH484.DigitalGetOutputs:
            {
                // The reply is a big-endian 16-bit word in which bit n gives output n+1. For
                // example, bytes 0x01, 0x02 give 0x0102, so outputs 2 and 9 are set.
                var bitsHigh = receivedMessage.ReadByte();
                var bitsLow = (uint)receivedMessage.ReadByte();
                var data = (uint)(bitsHigh * 256) + bitsLow;

                for (int bit = 0; bit < 16; bit++)
                {
                    var newValue = ((data >> bit) & 0x01) != 0 ? 1 : 0;
                    SetOutputValue(bit + 1, newValue);
                }
            }
                break;
            case RobotElectronicsCommandsETH484.GetAnalogueVoltage:
            {
                // The analog channel number that was sent is stored as input 100 plus that number,
                // which keeps analog values apart from digital inputs 1 to 8.
                var address = sentMessage.ReadByte() + 100;
                var bitsHigh = receivedMessage.ReadByte();
                var bitsLow = (uint)receivedMessage.ReadByte();
                var data = (uint)(bitsHigh * 256) + bitsLow;
                SetInputValue(address, (int)data);
            }
                break;
            case RobotElectronicsCommandsETH484.DigitalGetInputs:
            {
                // Only the second byte carries input states; bits 0 to 7 become inputs 1 to 8.
                receivedMessage.ReadByte();
                var data = (uint)receivedMessage.ReadByte();

                for (int bit = 0; bit < 8; bit++)
                {
                    var newValue = (data >> bit) & 0x01;
                    SetInputValue(bit + 1, (int)newValue);
                }
            }
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Asks for both output and input states, and each is decoded when its reply arrives.
    /// </summary>
    public override void RequestBoardStatus()
    {
        // request digital output status
        var digitalOutputRequest = new byte[] { (byte)RobotElectronicsCommandsETH484.DigitalGetOutputs };
        SendMessage(new MemoryStream(digitalOutputRequest));

        // request digital input status message
        var digitalInputRequest = new byte[] { (byte)RobotElectronicsCommandsETH484.DigitalGetInputs };
        SendMessage(new MemoryStream(digitalInputRequest));
    }

    public void SetPin(int pin, bool set, TimeSpan pulse)
    {
        // Channel addresses 1 to 8 map to pins 9 to 16, and addresses 9 to 16 map to pins 1 to 8.
        if (pin >= 9)
        {
            pin -= 8;
        }
        else
        {
            pin += 8;
        }

        var data = (byte)(set ? RobotElectronicsCommandsETH484.DigitalActive : RobotElectronicsCommandsETH484.DigitalInactive);
        // The third byte is the duration in 100 ms units, truncated and capped at 255. For
        // example, 1500 ms gives 15, 150 ms gives 1 and TimeSpan.Zero gives 0.
        var bytes = new byte[] { data, (byte)pin, (byte)Math.Min(pulse.TotalMilliseconds / 100, 255) };
        SendMessage(new MemoryStream(bytes));
    }

    public void PollTick(object state)
    {
        // request digital input status
        var bytes = new byte[] { (byte)RobotElectronicsCommandsETH484.DigitalGetInputs };
        SendMessage(new MemoryStream(bytes));
        // Analog requests go out on every fifth tick, one for each of channels 1 to 4, and each is
        // answered separately.
        _analogTickCount++;

        if (_analogTickCount >= cAnalogTickCountMax)
        {
            // request analog inputs
            _analogTickCount = 0;

            for (int i = 0; i < 4; i++)
            {
                var bytes2 = new byte[] { cTickIntervalMs, (byte)(i + 1) };
                SendMessage(new MemoryStream(bytes2));
            }
        }
    }

    public override void SetOutput(DeviceChannel channel, int value)
    {
        // Any nonzero value switches the pin on.
        SetPin(channel.Address, value != 0, TimeSpan.Zero);
    }

    public override void Pulse(DeviceChannel channel, int value, TimeSpan duration)
    {
        SetPin(channel.Address, value != 0, duration);
    }
}
