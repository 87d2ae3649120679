/*
 * Collects motion requests for the servos on one node and sends them to the device in batched step
 * packets. HandleCommand only updates the addressed servo's motion model and marks a flush as
 * needed. A 250 ms timer started in the constructor calls FlushServoSteps, which dequeues one step
 * triple per eligible servo and sends a bitmask plus the triples on a fixed command channel.
 * ProcessStatus reads a bitmask back from the device to pause or resume servos, and paused servos
 * are left out of later batches. Bit positions are the servo channel address minus
 * cActuatorAddressOffset.
 */
using System.Linq;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcControl.Dispatcher;
using Calvavio.ErcControl.IoControl;
using Serilog;

namespace Calvavio.ErcControl.PodControllers;

internal class ServoController : ICommandSubscriber, IDisposable
{
    private const int cActuatorAddressOffset = 6;
    private readonly string _id;
    private readonly IoDevice _ioDevice;
    private readonly DeviceChannel _commandChannel;
    private readonly Dictionary<string, ServoMotionModel> _servos = [];
    private readonly Timer _timer;
    private bool _needsFlush;
    private bool _flushActive;

    public string Id => _id;

    public Dictionary<string, ServoMotionModel> Servos => _servos;

    public ServoController(IoDevice ioDevice, string nodeId)
    {
        _id = nodeId;
        _ioDevice = ioDevice;
        // Every batch goes to this channel, whose address equals the offset subtracted from servo
        // addresses.
        _commandChannel = new DeviceChannel { Address = cActuatorAddressOffset, ControllerId = 1, NodeId = nodeId };
        // The first tick comes after 250 ms, then one every 250 ms until Dispose.
        _timer = new Timer(OnTimer, null, 250, 250);
    }

    public void Dispose()
    {
        _timer?.Dispose();
    }

    public void AddServo(string objectId, DeviceChannel channel)
    {
        var servo = new ServoMotionModel { DeviceChannel = channel };
        // Dictionary.Add throws if the objectId is already registered.
        _servos.Add(objectId, servo);
    }

    public void HandleCommand(DispatchableCommand command)
    {
        // Commands for objects not added through AddServo are ignored.
        if (!_servos.TryGetValue(command.ObjectId, out var servo))
        {
            return;
        }

        // The Designer's actuator effects send SetRelativeOutput(Prop), as to an OutActuator.
        if (command.CommandType is CommandType.MoveImmediate or CommandType.SetRelativeOutput)
        {
            if (command.TryGetAttribute<double>("Proportion", out var proportion))
            {
                servo.SetMotion(proportion, TimeSpan.Zero);
                // Nothing is sent here; FlushServoSteps, run by the timer, sends the step data.
                _needsFlush = true;
            }
        }
        else if
            (command.CommandType is CommandType.MoveOverTime or CommandType.SetRelativeOutputProp)
        {
            // Both Duration and Proportion are required, and the command is dropped if either is
            // missing.
            if (command.TryGetAttribute<TimeSpan>("Duration", out var duration)
                && command.TryGetAttribute<double>("Proportion", out var proportion))
            {
                servo.SetMotion(proportion, duration);
                _needsFlush = true;
            }
        }
    }

    private void OnTimer(object state)
    {
        // Forcing the flag means every tick attempts a flush, even when no new command arrived.
        _needsFlush = true;

        FlushServoSteps(true);
    }

    internal void FlushServoSteps(bool recurrent)
    {
        // _flushActive keeps a flush from starting while another is still running. _needsFlush is
        // cleared even when no servo ends up sending anything.
        if (_flushActive || !_needsFlush)
        {
            return;
        }

        _flushActive = true;
        _needsFlush = false;

        try
        {
            ushort mask = 0;
            var probeMessageParts = new List<string>();
            var out_msg = new List<byte>();
            var includesMessages = false;

            // With recurrent false, only servos waiting to start motion qualify, and paused servos
            // are always skipped. Ordering by address keeps the triples in ascending bit order.
            foreach (var servo in _servos.Values.Where(x => (x.NeedsMotionToStart || recurrent) && !x.MotionPaused).OrderBy(x => x.DeviceChannel
                         .Address))
            {
                var bitmask_num = servo.DeviceChannel.Address - cActuatorAddressOffset;
                var (steps, sync, factor) = servo.DequeueSteps();

                // A steps value of 0xFF means the servo has nothing to send, so its bit stays
                // clear.
                if (steps == 0xFF)
                {
                    continue;
                }

                // For example, a servo at address 8 sets bit 2, giving mask 0x0004.
                mask = (ushort)(mask | (1 << bitmask_num));
                out_msg.Add(steps);
                out_msg.Add(sync);
                out_msg.Add(factor);
                probeMessageParts.Add($"{bitmask_num}:{steps},{sync},{factor}");
                includesMessages = true;
            }

            if (!includesMessages)
            {
                return;
            }

            Log.Information("Servo batch: {Servos}", string.Join(", ", probeMessageParts));
            // The packet is the mask's low byte, then its high byte, then three bytes per included
            // servo. Servos at addresses 6 and 7 give 0x03, 0x00 followed by their two triples.
            byte[] data = [(byte)(mask & 0xFF), (byte)(mask >> 8 & 0xFF), .. out_msg];
            _ioDevice?.Driver?.ExecuteCommand(_commandChannel, data);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Exception flushing servo steps.");
        }
        finally
        {
            _flushActive = false;
        }
    }

    internal void ProcessStatus(byte[] status)
    {
        if (status == null || status.Length < 2)
        {
            return;
        }

        try
        {
            // The first two status bytes form a little-endian mask that uses the same bit
            // numbering as the outgoing batches.
            var mask = (ushort)(status[0] | status[1] << 8);

            foreach (var servo in _servos.Values)
            {
                var bitmask_num = servo.DeviceChannel.Address - cActuatorAddressOffset;

                // A set bit pauses the servo and a clear bit resumes it; servos outside bits 0 to
                // 15 keep their state.
                if (bitmask_num is >= 0 and <= 15)
                {
                    var check = (mask & (1 << bitmask_num)) != 0;
                    servo.MotionPaused = check;
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error processing servo status.");
        }
    }
}
