/*
 * Drives a Modbus TCP gateway from one background worker thread, while callers on other threads
 * only queue commands. Commands take _queueLock, bump a per-channel version and leave the newest
 * write per channel in _pendingWrites. These move to _writeQueue as a batch on FlushCommands or
 * after a short fallback delay, but only while the gateway and the target device are Connected.
 * The worker promotes due pulse reverts, pulse trains and ramp steps, sends the queued batches
 * grouped per device, and polls precomputed address blocks every 250 ms. It keeps a gateway state
 * and a per-device state: lost links reconnect after one second, while errors carrying a complete
 * response mark only that device disconnected.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net.Sockets;
using System.Threading;
using NModbus;
using NModbus.IO;

using Calvavio.ErcBasics;
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcControl.Modbus;

[SuppressMessage(
    "Microsoft.Reliability",
    "CA2000:Dispose objects before losing scope",
    Justification = "The Modbus master owns its stream and TCP client and disposes them.")]
public sealed class ModbusTcpDriver : DriverBase
{
    /// <summary>
    /// Guards the pending writes, write queue, versions, sequences, last values and device states,
    /// which both the worker and callers change.
    /// </summary>
    private readonly object _queueLock = new();
    /// <summary>
    /// The worker waits at most 10 ms per cycle on this event; Set wakes it early, and being
    /// auto-reset, each signal releases one wait.
    /// </summary>
    private readonly AutoResetEvent _workAvailable = new(false);
    /// <summary>
    /// Keyed by channel id, so a newer command for a channel replaces an unflushed older one and
    /// only the last value is sent.
    /// </summary>
    private readonly Dictionary<int, PendingWrite> _pendingWrites = [];
    private readonly Queue<PendingWrite[]> _writeQueue = [];
    /// <summary>
    /// Per-channel counter starting at 1; a write or sequence counts as current only while its
    /// stored version equals the latest one here.
    /// </summary>
    private readonly Dictionary<int, long> _commandVersions = [];
    /// <summary>
    /// Holds at most one pulse, pulse-train or ramp sequence per channel; a new sequence for a
    /// channel replaces the old entry.
    /// </summary>
    private readonly Dictionary<int, ScheduledSequence> _scheduledSequences = [];
    /// <summary>
    /// Last acknowledged output or last published input per channel; ramps start from it and
    /// repeated identical input readings are suppressed with it.
    /// </summary>
    private readonly Dictionary<int, object?> _lastErcValues = [];
    /// <summary>
    /// Keyed by the name from GetDeviceName, so channels sharing a group name share one state.
    /// </summary>
    private readonly Dictionary<string, DeviceConnectionState> _modbusDeviceStates = [];
    private DeviceChannel[] _channels = [];
    private PollBlock[] _pollBlocks = [];
    private IDriverStateHandler? _driverStateHandler;
    private Thread? _workerThread;
    private TcpClient? _tcpClient;
    private ModbusTcpTraceStreamResource? _traceStream;
    private IModbusMaster? _master;
    private string _ipAddress = string.Empty;
    private int _port;
    /// <summary>
    /// Time the pending set last became non-empty or was last flushed; the fallback flush measures
    /// from here.
    /// </summary>
    private DateTime _pendingSinceUtc;
    private DateTime _nextPollUtc;
    private DateTime _nextReconnectUtc;
    /// <summary>
    /// Volatile so the worker loop sees Stop's request without taking a lock.
    /// </summary>
    private volatile bool _stopping;
    /// <summary>
    /// Stored as an int so Interlocked.Exchange and Volatile.Read can share it between the worker
    /// and callers of GetConnectionState.
    /// </summary>
    private int _connectionState = (int)DeviceConnectionState.Disconnected;

    /// <summary>
    /// Writes not flushed explicitly are sent once they have waited this long; because the worker
    /// checks once per cycle, the real delay can be somewhat longer.
    /// </summary>
    private static readonly TimeSpan FallbackFlushDelay = TimeSpan.FromMilliseconds(10);
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan ReconnectInterval = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan TransitionStep = TimeSpan.FromMilliseconds(50);

    public override void Initialize(DriverSettings driverSettings)
    {
        base.Initialize(driverSettings);
        _ipAddress = driverSettings.IpAddress;
        // 0 selects 502, the standard Modbus TCP port.
        _port = driverSettings.Port == 0 ? 502 : driverSettings.Port;
    }

    public override void Start(IDriverStateHandler driverStateHandler, DeviceChannel[] channels)
    {
        // Stop clears _workerThread, so a Start after Stop is allowed but a second Start without
        // Stop throws.
        if (_workerThread is not null) throw new InvalidOperationException("The Modbus TCP driver is already started.");

        _driverStateHandler = driverStateHandler;
        // Channels without a Modbus mapping are neither polled nor written.
        _channels = channels.Where(channel => channel.Modbus is not null).ToArray();
        _pollBlocks = BuildPollBlocks(_channels);
        lock (_queueLock)
        {
            // Clears device states left from an earlier run before the new devices are registered.
            _modbusDeviceStates.Clear();
        }
        // Each polled device starts as Connecting; because writes are flushed only to Connected
        // devices, commands wait for the first successful poll of their device.
        foreach (string deviceName in _pollBlocks.Select(block => block.DeviceName).Distinct())
        {
            SetModbusDeviceState(deviceName, DeviceConnectionState.Connecting);
        }
        // Resetting the timestamps makes the new worker connect and poll on its first cycle.
        _stopping = false;
        _nextReconnectUtc = DateTime.UtcNow;
        _nextPollUtc = DateTime.UtcNow;
        // A background thread does not keep the process alive at shutdown.
        _workerThread = new Thread(WorkerLoop)
        {
            IsBackground = true,
            Name = $"Modbus TCP {Name}"
        };
        _workerThread.Start();
    }

    public override void Stop()
    {
        // The flag is set before waking the worker so the woken cycle sees it and leaves the loop.
        _stopping = true;
        _workAvailable.Set();
        // If the worker is still busy after three seconds, the connection is closed from this
        // thread so a call blocked on it can end, then one more second is allowed.
        if (_workerThread is not null && !_workerThread.Join(TimeSpan.FromSeconds(3)))
        {
            CloseConnection();
            if (!_workerThread.Join(TimeSpan.FromSeconds(1)))
            {
                Serilog.Log.Warning("Modbus worker did not stop within the timeout. Device: {Device}", Name);
            }
        }
        // The worker loop exits without closing the connection, so this is the regular close; the
        // states are then reported Disconnected.
        CloseConnection();
        _workerThread = null;
        SetAllModbusDeviceStates(DeviceConnectionState.Disconnected);
        SetConnectionState(DeviceConnectionState.Disconnected);
    }

    public override DeviceConnectionState GetConnectionState() => (DeviceConnectionState)Volatile.Read(ref _connectionState);

    /// <summary>
    /// Moves the next poll to now; it only takes effect while a connection is open.
    /// </summary>
    public override void RequestStatus()
    {
        _nextPollUtc = DateTime.UtcNow;
        _workAvailable.Set();
    }

    public override void SetOutput(DeviceChannel channel, int value) => QueueUserWrite(channel, value, TimeSpan.Zero);

    /// <summary>
    /// The proportion is clamped to 0..1, so 1.4 is sent as 1 and -0.2 as 0.
    /// </summary>
    public override void SetProportion(DeviceChannel channel, double value, TimeSpan transitionDuration) =>
        QueueUserWrite(channel, Math.Clamp(value, 0, 1), transitionDuration);

    /// <summary>
    /// Writes the value now and schedules the opposite value after the duration: Pulse(ch, 5, 200
    /// ms) writes 5 and then 0, Pulse(ch, 0, 200 ms) writes 0 and then 1. The write and the revert
    /// share one version, so any later command for the channel drops the revert; a negative
    /// duration counts as zero.
    /// </summary>
    public override void Pulse(DeviceChannel channel, int value, TimeSpan duration)
    {
        DateTime now = DateTime.UtcNow;
        lock (_queueLock)
        {
            long version = NextVersion(channel.Id);
            AddPendingWrite(new PendingWrite(channel, value, TimeSpan.Zero, version), now);
            _scheduledSequences[channel.Id] = ScheduledSequence.OneShot(channel, value == 0 ? 1 : 0, now + Max(duration, TimeSpan.Zero), version);
        }

        _workAvailable.Set();
    }

    /// <summary>
    /// Both phases are at least 1 ms; the train starts by writing 1, and its sequence writes 0
    /// after the high phase, then keeps alternating until a later command supersedes it.
    /// </summary>
    public override void PulseTrain(DeviceChannel channel, TimeSpan durationHigh, TimeSpan durationLow)
    {
        DateTime now = DateTime.UtcNow;
        durationHigh = Max(durationHigh, TimeSpan.FromMilliseconds(1));
        durationLow = Max(durationLow, TimeSpan.FromMilliseconds(1));
        lock (_queueLock)
        {
            long version = NextVersion(channel.Id);
            AddPendingWrite(new PendingWrite(channel, 1, TimeSpan.Zero, version), now);
            _scheduledSequences[channel.Id] = ScheduledSequence.PulseTrain(channel, now + durationHigh, durationHigh, durationLow, version);
        }

        _workAvailable.Set();
    }

    /// <summary>
    /// Sends pending writes without waiting for the fallback delay; while the gateway is not
    /// Connected nothing moves and the writes stay pending.
    /// </summary>
    public override void FlushCommands()
    {
        lock (_queueLock)
        {
            FlushPendingWritesLocked();
        }
        _workAvailable.Set();
    }

    /// <summary>
    /// A new user command bumps the version and removes any scheduled sequence, so a running pulse
    /// train or ramp on the channel stops. A negative transition duration is treated as zero.
    /// </summary>
    private void QueueUserWrite(DeviceChannel channel, double value, TimeSpan transitionDuration)
    {
        if (channel?.Modbus is null)
        {
            Serilog.Log.Error(
                "Cannot queue a Modbus write for an unmapped channel. Device: {Device}, ChannelId: {ChannelId}",
                Name,
                channel?.Id);
            return;
        }

        lock (_queueLock)
        {
            long version = NextVersion(channel.Id);
            _scheduledSequences.Remove(channel.Id);
            AddPendingWrite(new PendingWrite(channel, value, Max(transitionDuration, TimeSpan.Zero), version), DateTime.UtcNow);
        }

        _workAvailable.Set();
    }

    /// <summary>
    /// Called under _queueLock; the first command for a channel gets version 1, the next 2, and so
    /// on.
    /// </summary>
    private long NextVersion(int channelId)
    {
        long version = _commandVersions.TryGetValue(channelId, out long current) ? current + 1 : 1;
        _commandVersions[channelId] = version;
        return version;
    }

    /// <summary>
    /// The fallback timer starts only when the set goes from empty to non-empty, so a steady stream
    /// of updates cannot postpone the flush indefinitely.
    /// </summary>
    private void AddPendingWrite(PendingWrite write, DateTime now)
    {
        if (_pendingWrites.Count == 0) _pendingSinceUtc = now;
        _pendingWrites[write.Channel.Id] = write;
    }

    /// <summary>
    /// Caller holds _queueLock. Writes whose device is not Connected stay in _pendingWrites; with
    /// devices A Connected and B Disconnected, only A's writes form the queued batch.
    /// </summary>
    private void FlushPendingWritesLocked()
    {
        if (_pendingWrites.Count == 0 || GetConnectionState() != DeviceConnectionState.Connected)
            return;

        PendingWrite[] activeWrites = _pendingWrites.Values
            .Where(write => GetModbusDeviceStateLocked(write.Channel) == DeviceConnectionState.Connected)
            .ToArray();
        if (activeWrites.Length == 0)
            return;

        _writeQueue.Enqueue(activeWrites);
        foreach (PendingWrite write in activeWrites) _pendingWrites.Remove(write.Channel.Id);
        // Restarting the timer makes writes that were held back wait another fallback delay before
        // the next attempt.
        _pendingSinceUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Each cycle promotes due work, then either tries to reconnect, at most once per
    /// ReconnectInterval, or sends queued writes before polling so commands are not delayed by a
    /// poll. Exceptions are caught per cycle so the loop keeps running.
    /// </summary>
    private void WorkerLoop()
    {
        while (!_stopping)
        {
            try
            {
                DateTime now = DateTime.UtcNow;
                PromoteDueWork(now);

                if (_master is null)
                {
                    if (now >= _nextReconnectUtc) TryConnect();
                }
                else
                {
                    ProcessWrites();
                    // _master is checked again because a communication failure inside
                    // ProcessWrites closes the connection.
                    if (_master is not null && DateTime.UtcNow >= _nextPollUtc) PollStatus();
                }
            }
            catch (Exception exception) when (IsCommunicationException(exception))
            {
                HandleCommunicationFailure(exception);
            }
            catch (Exception exception)
            {
                Serilog.Log.Error(exception, "Unexpected error in Modbus worker. Device: {Device}", Name);
            }

            _workAvailable.WaitOne(10);
        }
    }

    /// <summary>
    /// Runs the fallback flush, then emits due sequence steps. Sequences are iterated over a copy
    /// because entries are removed inside the loop.
    /// </summary>
    private void PromoteDueWork(DateTime now)
    {
        lock (_queueLock)
        {
            if (_pendingWrites.Count > 0 && now - _pendingSinceUtc >= FallbackFlushDelay)
            {
                FlushPendingWritesLocked();
            }

            if (_scheduledSequences.Count == 0) return;
            var nextWrites = new List<PendingWrite>();
            foreach (var pair in _scheduledSequences.ToArray())
            {
                ScheduledSequence sequence = pair.Value;
                // A superseded sequence is removed whether or not it is due; a current one that is
                // not yet due is just skipped.
                if (sequence.NextDueUtc > now || !IsCurrent(sequence.Channel.Id, sequence.Version))
                {
                    if (!IsCurrent(sequence.Channel.Id, sequence.Version)) _scheduledSequences.Remove(pair.Key);
                    continue;
                }

                // Linear ramp: start 0.2, target 0.8, duration 500 ms, 200 ms elapsed gives
                // progress 0.4 and value 0.2 + 0.6 × 0.4 = 0.44. The next step follows 50 ms
                // later, and the step reaching progress 1 writes exactly the target and ends the
                // sequence.
                if (sequence.Kind == SequenceKind.Transition)
                {
                    TimeSpan elapsed = now - sequence.StartUtc;
                    double progress = sequence.Duration <= TimeSpan.Zero ? 1 : Math.Clamp(elapsed.TotalMilliseconds / sequence.Duration.TotalMilliseconds, 0, 1);
                    double value = sequence.StartValue + ((sequence.TargetValue - sequence.StartValue) * progress);
                    nextWrites.Add(new PendingWrite(sequence.Channel, value, TimeSpan.Zero, sequence.Version));
                    if (progress >= 1) _scheduledSequences.Remove(pair.Key);
                    else sequence.NextDueUtc = now + TransitionStep;
                    continue;
                }

                if (sequence.Kind == SequenceKind.OneShot)
                {
                    nextWrites.Add(new PendingWrite(sequence.Channel, sequence.NextValue, TimeSpan.Zero, sequence.Version));
                    _scheduledSequences.Remove(pair.Key);
                    continue;
                }

                // Pulse-train step: after writing 0 the next 1 follows after LowDuration, after
                // writing 1 the next 0 follows after HighDuration.
                nextWrites.Add(new PendingWrite(sequence.Channel, sequence.NextValue, TimeSpan.Zero, sequence.Version));
                if (sequence.NextValue == 0)
                {
                    sequence.NextValue = 1;
                    sequence.NextDueUtc = now + sequence.LowDuration;
                }
                else
                {
                    sequence.NextValue = 0;
                    sequence.NextDueUtc = now + sequence.HighDuration;
                }
            }

            // Due steps are flushed at once instead of waiting for the fallback delay, so their
            // timing follows the schedule; they carry the sequence's version and so survive the
            // IsCurrent checks.
            if (nextWrites.Count > 0)
            {
                foreach (PendingWrite write in nextWrites) AddPendingWrite(write, now);
                FlushPendingWritesLocked();
            }
        }
    }

    /// <summary>
    /// A channel that has never had a command matches no version.
    /// </summary>
    private bool IsCurrent(int channelId, long version) => _commandVersions.TryGetValue(channelId, out long current) && current == version;

    /// <summary>
    /// Drains the queue one batch at a time; the lock is held only while dequeuing so callers can
    /// queue commands during slow Modbus calls. Superseded writes are dropped, ramp writes become
    /// sequences, and the rest are sent per device and unit, coils before registers, then
    /// acknowledged.
    /// </summary>
    private void ProcessWrites()
    {
        while (!_stopping && _master is not null)
        {
            PendingWrite[] pendingWrites;
            lock (_queueLock)
            {
                if (_writeQueue.Count == 0) break;
                pendingWrites = _writeQueue.Dequeue().Where(write => IsCurrent(write.Channel.Id, write.Version)).ToArray();
            }

            // Every write in the batch was superseded by a newer command, so the next batch is
            // taken.
            if (pendingWrites.Length == 0) continue;

            PendingWrite[] immediateWrites = StartTransitions(pendingWrites);
            if (immediateWrites.Length == 0) continue;

            PendingWrite[][] deviceGroups = immediateWrites
                .GroupBy(write => new { DeviceName = GetDeviceName(write.Channel), UnitId = write.Channel.Modbus!.UnitId })
                .Select(group => group.ToArray())
                .ToArray();

            for (int groupIndex = 0; groupIndex < deviceGroups.Length; groupIndex++)
            {
                PendingWrite[] deviceWrites = deviceGroups[groupIndex];
                string deviceName = GetDeviceName(deviceWrites[0].Channel);
                try
                {
                    WriteCoils(deviceWrites);
                    WriteRegisters(deviceWrites);
                    // Only coil and holding-register writes are reported; writes to read-only
                    // areas are logged in WriteRegisters and never acknowledged.
                    AcknowledgeWrites(deviceWrites.Where(write =>
                        write.Channel.Modbus!.DataArea == ModbusDataArea.Coil ||
                        write.Channel.Modbus.DataArea == ModbusDataArea.HoldingRegister));
                    MarkCommunicationSuccessful(deviceName);
                }
                catch (SlaveException exception)
                {
                    // Illegal function, address or value (codes 1-3) would be rejected again on every resend.
                    if (exception.SlaveExceptionCode > 3)
                        RequeueFailedWrites(deviceWrites);
                    bool deviceStateChanged = SetModbusDeviceState(deviceName, DeviceConnectionState.Disconnected);
                    SetConnectionState(DeviceConnectionState.Connected);
                    if (deviceStateChanged)
                    {
                        // Logging only on a state change keeps a failing device from filling the
                        // log.
                        LogExchangeWarning(exception, "Modbus device rejected a write", deviceName);
                    }
                }
                catch (Exception exception) when (IsTimeoutException(exception))
                {
                    // This group and every later, unattempted group are requeued; polling now lets
                    // the device be rediscovered quickly.
                    RequeueFailedWrites(deviceGroups.Skip(groupIndex).SelectMany(group => group));
                    bool deviceStateChanged = SetModbusDeviceState(deviceName, DeviceConnectionState.Disconnected);
                    _nextPollUtc = DateTime.UtcNow;
                    if (deviceStateChanged)
                    {
                        LogExchangeWarning(exception, "Modbus device did not respond to a write", deviceName);
                    }

                    // Continuing with more units cannot recover this unit and can consume
                    // another complete NModbus timeout in the same worker cycle.
                    return;
                }
                catch (IOException exception) when (HasCompleteModbusResponse())
                {
                    RequeueFailedWrites(deviceWrites);
                    bool deviceStateChanged = SetModbusDeviceState(deviceName, DeviceConnectionState.Disconnected);
                    SetConnectionState(DeviceConnectionState.Connected);
                    if (deviceStateChanged)
                    {
                        LogExchangeWarning(exception, "Modbus device returned an invalid write response", deviceName);
                    }
                }
                catch (Exception exception) when (IsCommunicationException(exception))
                {
                    // A lost link: all remaining groups are requeued and the connection is torn
                    // down for a reconnect.
                    RequeueFailedWrites(deviceGroups.Skip(groupIndex).SelectMany(group => group));
                    HandleCommunicationFailure(exception);
                    return;
                }
                catch (Exception exception)
                {
                    // Other errors, such as an overflow while encoding, are logged and the writes
                    // are dropped, not requeued.
                    LogExchangeError(exception, "Invalid Modbus write", deviceName);
                }
            }
        }
    }

    /// <summary>
    /// Only actuator writes with a positive transition become ramps; each ramp starts from the last
    /// acknowledged value or 0, so last 0.3 and target 0.9 over 1 s ramps 0.3 → 0.9. The ramp
    /// replaces any sequence on the channel and keeps the write's version, and its first step is
    /// due at once.
    /// </summary>
    private PendingWrite[] StartTransitions(PendingWrite[] writes)
    {
        var immediateWrites = new List<PendingWrite>();
        lock (_queueLock)
        {
            foreach (PendingWrite write in writes)
            {
                if (write.TransitionDuration <= TimeSpan.Zero || write.Channel.ResourceType != ResourceType.Actuator)
                {
                    immediateWrites.Add(write);
                    continue;
                }

                double startValue = _lastErcValues.TryGetValue(write.Channel.Id, out object? lastValue)
                    ? Convert.ToDouble(lastValue)
                    : 0;
                DateTime now = DateTime.UtcNow;
                _scheduledSequences[write.Channel.Id] = ScheduledSequence.Transition(
                    write.Channel,
                    startValue,
                    write.ErcValue,
                    now,
                    write.TransitionDuration,
                    write.Version);
            }
        }

        return immediateWrites.ToArray();
    }

    /// <summary>
    /// Coils are sorted by unit and address and split into runs of consecutive addresses, one
    /// request per run: addresses 10, 11, 12 and 15 become a multiple write of three at 10 and a
    /// single write at 15. Any nonzero raw value sets the coil.
    /// </summary>
    private void WriteCoils(PendingWrite[] writes)
    {
        PendingWrite[] coils = writes
            .Where(write => write.Channel.Modbus!.DataArea == ModbusDataArea.Coil)
            .OrderBy(write => write.Channel.Modbus!.UnitId)
            .ThenBy(write => write.Channel.Modbus!.ProtocolAddress)
            .ToArray();

        foreach (var deviceGroup in coils.GroupBy(write => write.Channel.Modbus!.UnitId))
        {
            foreach (PendingWrite[] range in CreateContiguousRanges(deviceGroup, write => write.Channel.Modbus!.ProtocolAddress, 1))
            {
                ushort startAddress = range[0].Channel.Modbus!.ProtocolAddress;
                bool[] values = range.Select(write => ModbusValueCodec.ToRawValue(write.Channel, write.ErcValue) != 0).ToArray();
                if (values.Length == 1)
                    _master!.WriteSingleCoil(deviceGroup.Key, startAddress, values[0]);
                else
                    _master!.WriteMultipleCoils(deviceGroup.Key, startAddress, values);
            }
        }
    }

    /// <summary>
    /// Whole-register channels are encoded directly. Bit channels need read-modify-write, so bits
    /// sharing one word and format are grouped: the word is read once, each bit applied and the
    /// word written back. Adjacent segments are then merged into fewer requests.
    /// </summary>
    private void WriteRegisters(PendingWrite[] writes)
    {
        PendingWrite[] registers = writes
            .Where(write => write.Channel.Modbus!.DataArea == ModbusDataArea.HoldingRegister)
            .ToArray();

        foreach (var deviceGroup in registers.GroupBy(write => write.Channel.Modbus!.UnitId))
        {
            var registerSegments = new List<RegisterSegment>();

            foreach (PendingWrite write in deviceGroup.Where(item => item.Channel.Modbus!.BitIndex < 0))
            {
                double rawValue = ModbusValueCodec.ToRawValue(write.Channel, write.ErcValue);
                registerSegments.Add(new RegisterSegment(write.Channel.Modbus.ProtocolAddress, ModbusValueCodec.EncodeRegisters(rawValue, write.Channel.Modbus)));
            }

            foreach (var maskedWordGroup in deviceGroup.Where(item => item.Channel.Modbus!.BitIndex >= 0).GroupBy(item => new
            {
                Address = item.Channel.Modbus!.ProtocolAddress,
                DataType = item.Channel.Modbus.DataType,
                ByteOrder = item.Channel.Modbus.ByteOrder,
                WordOrder = item.Channel.Modbus.WordOrder
            }))
            {
                ModbusChannelDefinition definition = maskedWordGroup.First().Channel.Modbus!;
                // The word is read and written as a plain unsigned value of the same register
                // count, so bits the writes do not touch keep their read value.
                ModbusChannelDefinition wordDefinition = WithoutBitIndex(definition);
                ushort wordRegisterCount = (ushort)ModbusValueCodec.GetRegisterCount(definition.DataType);
                // The checked cast throws OverflowException when the decoded word does not fit a
                // uint; ProcessWrites logs that through its last catch.
                uint raw = checked((uint)ModbusValueCodec.DecodeRegisters(
                    _master!.ReadHoldingRegisters(deviceGroup.Key, definition.ProtocolAddress, wordRegisterCount),
                    wordDefinition));
                foreach (PendingWrite write in maskedWordGroup)
                {
                    raw = ModbusValueCodec.ApplyBit(raw, write.Channel.Modbus!, write.ErcValue != 0);
                }

                registerSegments.Add(new RegisterSegment(definition.ProtocolAddress, ModbusValueCodec.EncodeRegisters(raw, wordDefinition)));
            }

            foreach (RegisterSegment segment in MergeRegisterSegments(registerSegments))
            {
                if (segment.Values.Length == 1)
                {
                    _master!.WriteSingleRegister(deviceGroup.Key, segment.StartAddress, segment.Values[0]);
                }
                else
                {
                    _master!.WriteMultipleRegisters(deviceGroup.Key, segment.StartAddress, segment.Values);
                }
            }
        }

        // Read-only areas get no request; they are only logged.
        foreach (PendingWrite write in writes.Where(write =>
            write.Channel.Modbus!.DataArea is ModbusDataArea.DiscreteInput or ModbusDataArea.InputRegister))
        {
            Serilog.Log.Error(
                "Cannot write to read-only Modbus data area. Device: {Device}, ChannelId: {ChannelId}, Area: {Area}",
                Name,
                write.Channel.Id,
                write.Channel.Modbus!.DataArea);
        }
    }

    /// <summary>
    /// Records and reports each sent value. Actuators report the double, other types an int rounded
    /// with Math.Round's default to-even rule, so 2.6 gives 3 and 2.5 gives 2; the checked cast
    /// throws if the value exceeds int range.
    /// </summary>
    private void AcknowledgeWrites(IEnumerable<PendingWrite> writes)
    {
        foreach (PendingWrite write in writes)
        {
            object ercValue = write.Channel.ResourceType == ResourceType.Actuator
                ? (object)write.ErcValue
                : checked((int)Math.Round(write.ErcValue));
            lock (_queueLock)
            {
                _lastErcValues[write.Channel.Id] = ercValue;
            }
            _driverStateHandler?.OutputChanged(write.Channel, ercValue);
        }
    }

    /// <summary>
    /// Only current writes are requeued, and only when no newer write is pending for the channel,
    /// so a command issued during the failed exchange is not overwritten by the old value.
    /// </summary>
    private void RequeueFailedWrites(IEnumerable<PendingWrite> writes)
    {
        lock (_queueLock)
        {
            foreach (PendingWrite write in writes)
            {
                if (IsCurrent(write.Channel.Id, write.Version) && !_pendingWrites.ContainsKey(write.Channel.Id))
                    AddPendingWrite(write, DateTime.UtcNow);
            }
        }
    }

    /// <summary>
    /// The next poll is scheduled first, so a failed poll also waits a full interval. Blocks are
    /// read per device and unit, stopping at a device's first failure; a device is Connected only
    /// if at least one block was read and none failed.
    /// </summary>
    private void PollStatus()
    {
        _nextPollUtc = DateTime.UtcNow + PollInterval;
        bool successfulExchange = false;
        foreach (var deviceGroup in _pollBlocks.GroupBy(block => new { block.DeviceName, block.UnitId }))
        {
            bool deviceSuccessful = false;
            bool deviceFailed = false;
            Exception? deviceException = null;
            PollBlock? failedBlock = null;
            foreach (PollBlock block in deviceGroup)
            {
                // On stop or a lost connection the poll ends without updating any state.
                if (_stopping || _master is null)
                {
                    return;
                }

                try
                {
                    ReadPollBlock(block);
                    successfulExchange = true;
                    deviceSuccessful = true;
                }
                catch (SlaveException exception)
                {
                    // The gateway decoded the Modbus response and the unit rejected
                    // this request.
                    successfulExchange = true;
                    deviceFailed = true;
                    deviceException = exception;
                    failedBlock = block;
                    break;
                }
                catch (Exception exception) when (IsTimeoutException(exception))
                {
                    deviceFailed = true;
                    deviceException = exception;
                    failedBlock = block;
                    break;
                }
                catch (IOException exception) when (HasCompleteModbusResponse())
                {
                    // A checksum/length/framing mismatch came from a complete Modbus
                    // response. Do not close the whole Ethernet gateway or mark other
                    // units disconnected.
                    successfulExchange = true;
                    deviceFailed = true;
                    deviceException = exception;
                    failedBlock = block;
                    break;
                }
                catch (Exception exception) when (IsCommunicationException(exception))
                {
                    HandleCommunicationFailure(exception);
                    return;
                }
                catch (Exception exception)
                {
                    deviceFailed = true;
                    deviceException = exception;
                    failedBlock = block;
                    break;
                }
            }

            bool deviceStateChanged = SetModbusDeviceState(
                deviceGroup.Key.DeviceName,
                deviceSuccessful && !deviceFailed ? DeviceConnectionState.Connected : DeviceConnectionState.Disconnected);
            if (deviceFailed && deviceStateChanged)
            {
                LogExchangeWarning(
                    deviceException!,
                    $"Modbus device poll failed; Area={failedBlock?.DataArea}, " +
                    $"Address={failedBlock?.StartAddress}, Quantity={failedBlock?.Length}",
                    deviceGroup.Key.DeviceName);
            }
        }
        // A timeout is not counted as an exchange, so the gateway state is set Connected only
        // after at least one response arrived.
        if (successfulExchange)
        {
            SetConnectionState(DeviceConnectionState.Connected);
        }
    }

    /// <summary>
    /// One request reads the whole block; each channel is decoded at its offset from the block
    /// start, so a channel at 103 in a block from 100 uses offset 3, and gap addresses are read but
    /// ignored.
    /// </summary>
    private void ReadPollBlock(PollBlock block)
    {
        bool[]? bits = null;
        ushort[]? registers = null;

        switch (block.DataArea)
        {
            case ModbusDataArea.Coil:
                bits = _master!.ReadCoils(block.UnitId, block.StartAddress, block.Length);
                break;
            case ModbusDataArea.DiscreteInput:
                bits = _master!.ReadInputs(block.UnitId, block.StartAddress, block.Length);
                break;
            case ModbusDataArea.InputRegister:
                registers = _master!.ReadInputRegisters(block.UnitId, block.StartAddress, block.Length);
                break;
            case ModbusDataArea.HoldingRegister:
                registers = _master!.ReadHoldingRegisters(block.UnitId, block.StartAddress, block.Length);
                break;
        }

        foreach (DeviceChannel channel in block.Channels)
        {
            int offset = channel.Modbus!.ProtocolAddress - block.StartAddress;
            double rawValue = bits is not null
                ? bits[offset] ? 1 : 0
                : ModbusValueCodec.DecodeRegisters(registers.AsSpan(offset), channel.Modbus);
            object ercValue = ModbusValueCodec.ToErcValue(channel, rawValue);
            PublishValue(channel, ercValue);
        }
    }

    /// <summary>
    /// Only inputs and sensors are reported; read-back values of other channels are ignored, their
    /// values come from AcknowledgeWrites. A value equal to the last one is not reported again.
    /// </summary>
    private void PublishValue(DeviceChannel channel, object ercValue)
    {
        if (channel.ResourceType is not (ResourceType.Input or ResourceType.Sensor))
            return;

        lock (_queueLock)
        {
            if (_lastErcValues.TryGetValue(channel.Id, out object? lastValue) && Equals(lastValue, ercValue)) return;
            _lastErcValues[channel.Id] = ercValue;
        }

        _driverStateHandler?.InputChanged(channel, ercValue);
    }

    /// <summary>
    /// The next attempt is scheduled first so a failure waits one second. The fields are set step
    /// by step so CloseConnection can dispose whatever was already created if a later step throws.
    /// Timeouts of 1000 ms with no retries let failures surface here; device states stay unchanged
    /// until the next poll.
    /// </summary>
    private void TryConnect()
    {
        _nextReconnectUtc = DateTime.UtcNow + ReconnectInterval;
        try
        {
            var client = ModbusTcpConnectionTester.CreateConnectedClient(_ipAddress, _port, TimeSpan.FromSeconds(2));
            _tcpClient = client;
            var stream = new ModbusTcpTraceStreamResource(new TcpClientAdapter(client));
            _traceStream = stream;
            var master = new ModbusFactory().CreateIpMaster(stream);
            _master = master;
            master.Transport.ReadTimeout = 1000;
            master.Transport.WriteTimeout = 1000;
            master.Transport.Retries = 0;
            _nextPollUtc = DateTime.UtcNow;
            SetConnectionState(DeviceConnectionState.Connected);
        }
        catch (Exception exception) when (IsCommunicationException(exception))
        {
            CloseConnection();
            SetAllModbusDeviceStates(DeviceConnectionState.Disconnected);
            SetConnectionState(DeviceConnectionState.Disconnected);
            // Connection failures recur every second, so they are logged at debug level; other
            // errors indicate bad settings and are logged as errors.
            Serilog.Log.Debug(
                exception,
                "Could not connect to Modbus TCP gateway. Device: {Device}, Address: {Address}:{Port}",
                Name,
                _ipAddress,
                _port);
        }
        catch (Exception exception)
        {
            CloseConnection();
            SetAllModbusDeviceStates(DeviceConnectionState.Disconnected);
            SetConnectionState(DeviceConnectionState.Disconnected);
            Serilog.Log.Error(
                exception,
                "Invalid Modbus TCP gateway configuration. Device: {Device}, Address: {Address}:{Port}",
                Name,
                _ipAddress,
                _port);
        }
    }

    /// <summary>
    /// Warns only when the gateway was Connected, so repeated failures while disconnected stay
    /// quiet.
    /// </summary>
    private void HandleCommunicationFailure(Exception exception)
    {
        if (GetConnectionState() == DeviceConnectionState.Connected)
        {
            Serilog.Log.Warning(
                exception,
                "Modbus TCP connection lost. Device: {Device}",
                Name);
        }
        CloseConnection();
        SetAllModbusDeviceStates(DeviceConnectionState.Disconnected);
        SetConnectionState(DeviceConnectionState.Disconnected);
        _nextReconnectUtc = DateTime.UtcNow + ReconnectInterval;
    }

    /// <summary>
    /// Fields are cleared before disposing, so the worker sees _master as null; each dispose is
    /// wrapped separately so one failing does not skip the others. Both Stop and the worker call
    /// this.
    /// </summary>
    private void CloseConnection()
    {
        IModbusMaster? master = _master;
        TcpClient? client = _tcpClient;
        ModbusTcpTraceStreamResource? stream = _traceStream;
        _master = null;
        _tcpClient = null;
        _traceStream = null;
        try
        {
            master?.Dispose();
        }
        catch
        {
        }
        try
        {
            stream?.Dispose();
        }
        catch
        {
        }
        try
        {
            client?.Dispose();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Exchange returns the previous state, so the handler is notified and the connection logged
    /// only on an actual change; the return value reports that change.
    /// </summary>
    private bool SetConnectionState(DeviceConnectionState state)
    {
        if (Interlocked.Exchange(ref _connectionState, (int)state) == (int)state)
            return false;

        _driverStateHandler?.ConnectionStateChanged();
        if (state == DeviceConnectionState.Connected)
        {
            Serilog.Log.Information(
                "Connected to Modbus TCP gateway. Device: {Device}, Address: {Address}:{Port}",
                Name,
                _ipAddress,
                _port);
        }

        return true;
    }

    private void MarkCommunicationSuccessful(string deviceName)
    {
        SetModbusDeviceState(deviceName, DeviceConnectionState.Connected);
        SetConnectionState(DeviceConnectionState.Connected);
    }

    /// <summary>
    /// The map is updated under the lock and the handler is called outside it; the state changes
    /// even when the handler does not implement IModbusDriverStateHandler. Waking the worker lets
    /// writes held for a now-Connected device flush soon.
    /// </summary>
    private bool SetModbusDeviceState(string deviceName, DeviceConnectionState state)
    {
        bool changed = false;
        lock (_queueLock)
        {
            if (!_modbusDeviceStates.TryGetValue(deviceName, out DeviceConnectionState current) || current != state)
            {
                _modbusDeviceStates[deviceName] = state;
                changed = true;
            }
        }

        if (changed && _driverStateHandler is IModbusDriverStateHandler handler)
        {
            handler.ModbusDeviceConnectionStateChanged(deviceName, state);
            _workAvailable.Set();
        }

        return changed;
    }

    /// <summary>
    /// Names are copied under the lock so each update can take the lock itself.
    /// </summary>
    private void SetAllModbusDeviceStates(DeviceConnectionState state)
    {
        string[] deviceNames;
        lock (_queueLock)
        {
            deviceNames = _modbusDeviceStates.Keys.ToArray();
        }

        foreach (string deviceName in deviceNames)
        {
            SetModbusDeviceState(deviceName, state);
        }
    }

    /// <summary>
    /// Caller holds _queueLock; a device missing from the map counts as Disconnected, so its writes
    /// stay pending.
    /// </summary>
    private DeviceConnectionState GetModbusDeviceStateLocked(DeviceChannel channel) =>
        _modbusDeviceStates.TryGetValue(GetDeviceName(channel), out DeviceConnectionState state)
            ? state
            : DeviceConnectionState.Disconnected;

    /// <summary>
    /// A non-blank group name wins; otherwise unit 3 is named "Unit 3".
    /// </summary>
    private static string GetDeviceName(DeviceChannel channel) =>
        !string.IsNullOrWhiteSpace(channel.GroupName)
            ? channel.GroupName
            : $"Unit {channel.Modbus!.UnitId}";

    /// <summary>
    /// Walks the inner-exception chain, so a TimeoutException or socket timeout wrapped in another
    /// exception still counts.
    /// </summary>
    private static bool IsTimeoutException(Exception exception)
    {
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is TimeoutException) return true;
            if (current is SocketException { SocketErrorCode: SocketError.TimedOut }) return true;
        }

        return false;
    }

    /// <summary>
    /// The trace stream records the last exchange; a complete response means the gateway answered
    /// and an IO error concerns the device, not the link.
    /// </summary>
    private bool HasCompleteModbusResponse() => _traceStream?.GetLastExchange().HasCompleteResponse ?? false;

    /// <summary>
    /// An IOException after a complete response is not a link failure; the catch blocks in
    /// ProcessWrites and PollStatus test that case first.
    /// </summary>
    private bool IsCommunicationException(Exception exception) =>
        exception is SocketException or TimeoutException ||
        (exception is IOException && !HasCompleteModbusResponse());

    private void LogExchangeWarning(Exception exception, string problem, string deviceName)
    {
        // Without a stream an empty exchange is logged.
        ModbusTcpExchange exchange = _traceStream?.GetLastExchange() ?? new ModbusTcpExchange([], []);
        Serilog.Log.Warning(
            exception,
            "{Problem}. Gateway: {Gateway}, ModbusDevice: {ModbusDevice}. Request: {Request}. Response: {Response}. " +
            "RequestFrame: {RequestFrame}. ResponseFrame: {ResponseFrame}",
            problem,
            Name,
            deviceName,
            exchange.RequestDescription,
            exchange.ResponseDescription,
            exchange.RequestFrame,
            exchange.ResponseFrame);
    }

    private void LogExchangeError(Exception exception, string problem, string deviceName)
    {
        ModbusTcpExchange exchange = _traceStream?.GetLastExchange() ?? new ModbusTcpExchange([], []);
        Serilog.Log.Error(
            exception,
            "{Problem}. Gateway: {Gateway}, ModbusDevice: {ModbusDevice}. Request: {Request}. Response: {Response}. " +
            "RequestFrame: {RequestFrame}. ResponseFrame: {ResponseFrame}",
            problem,
            Name,
            deviceName,
            exchange.RequestDescription,
            exchange.ResponseDescription,
            exchange.RequestFrame,
            exchange.ResponseFrame);
    }

    /// <summary>
    /// Groups channels by device, unit and area, sorts by address and extends a block while its
    /// span stays within 2000 bits or 125 registers and the gap after its end is at most 4.
    /// Registers at 100 (two wide), 105 and 110 form one block 100..111; a channel at 111 starts a
    /// new one.
    /// </summary>
    private static PollBlock[] BuildPollBlocks(IEnumerable<DeviceChannel> channels)
    {
        var blocks = new List<PollBlock>();
        foreach (var deviceGroup in channels.GroupBy(channel => new
        {
            DeviceName = GetDeviceName(channel),
            channel.Modbus!.UnitId,
            channel.Modbus.DataArea
        }))
        {
            DeviceChannel[] orderedChannels = deviceGroup.OrderBy(channel => channel.Modbus!.ProtocolAddress).ToArray();
            PollBlock? current = null;
            foreach (DeviceChannel channel in orderedChannels)
            {
                int width = deviceGroup.Key.DataArea is ModbusDataArea.Coil or ModbusDataArea.DiscreteInput
                    ? 1
                    : ModbusValueCodec.GetRegisterCount(channel.Modbus!.DataType);
                int maximum = deviceGroup.Key.DataArea is ModbusDataArea.Coil or ModbusDataArea.DiscreteInput ? 2000 : 125;
                int channelEnd = channel.Modbus!.ProtocolAddress + width;
                if (current is null ||
                    channelEnd - current.StartAddress > maximum ||
                    channel.Modbus.ProtocolAddress > current.EndAddress + 4)
                {
                    current = new PollBlock(deviceGroup.Key.DeviceName, deviceGroup.Key.UnitId, deviceGroup.Key.DataArea, channel.Modbus.ProtocolAddress);
                    blocks.Add(current);
                }

                current.Channels.Add(channel);
                current.EndAddress = Math.Max(current.EndAddress, channelEnd);
            }
        }

        return blocks.ToArray();
    }

    /// <summary>
    /// Yields runs in which each address equals the previous one plus width: with width 1,
    /// addresses 5, 6 and 8 give [5, 6] and [8]; a repeated address starts a new run.
    /// </summary>
    private static IEnumerable<PendingWrite[]> CreateContiguousRanges(
        IEnumerable<PendingWrite> writes,
        Func<PendingWrite, ushort> getAddress,
        int width)
    {
        var current = new List<PendingWrite>();
        int? next = null;
        foreach (PendingWrite write in writes.OrderBy(getAddress))
        {
            ushort address = getAddress(write);
            if (current.Count > 0 && address != next)
            {
                yield return current.ToArray();
                current.Clear();
            }

            current.Add(write);
            next = address + width;
        }

        if (current.Count > 0) yield return current.ToArray();
    }

    /// <summary>
    /// Joins a segment to the run when it starts where the run ends: two registers at 100 plus one
    /// at 102 become three at 100, while a gap starts a new segment.
    /// </summary>
    private static IEnumerable<RegisterSegment> MergeRegisterSegments(IEnumerable<RegisterSegment> source)
    {
        RegisterSegment[] segments = source.OrderBy(segment => segment.StartAddress).ToArray();
        if (segments.Length == 0)
            yield break;

        ushort start = segments[0].StartAddress;
        List<ushort> values = [.. segments[0].Values];
        foreach (RegisterSegment segment in segments.Skip(1))
        {
            if (segment.StartAddress == start + values.Count)
            {
                values.AddRange(segment.Values);
                continue;
            }

            yield return new RegisterSegment(start, [.. values]);
            start = segment.StartAddress;
            values = [.. segment.Values];
        }

        yield return new RegisterSegment(start, [.. values]);
    }

    /// <summary>
    /// One register maps to UInt16 and more to UInt32, with BitIndex -1, so the codec handles the
    /// whole word.
    /// </summary>
    private static ModbusChannelDefinition WithoutBitIndex(ModbusChannelDefinition source) =>
        new()
        {
            UnitId = source.UnitId,
            ProtocolAddress = source.ProtocolAddress,
            DataArea = source.DataArea,
            DataType = ModbusValueCodec.GetRegisterCount(source.DataType) == 1
                ? ModbusDataType.UInt16
                : ModbusDataType.UInt32,
            BitIndex = -1,
            ByteOrder = source.ByteOrder,
            WordOrder = source.WordOrder,
            RawValueAtZero = source.RawValueAtZero,
            RawValueAtFullScale = source.RawValueAtFullScale
        };

    private static TimeSpan Max(TimeSpan first, TimeSpan second) => first >= second ? first : second;

    private enum SequenceKind
    {
        OneShot,
        PulseTrain,
        Transition
    }

    /// <summary>
    /// ErcValue is in channel units before raw conversion; Version ties the write to the command
    /// that created it.
    /// </summary>
    private sealed record PendingWrite(DeviceChannel Channel, double ErcValue, TimeSpan TransitionDuration, long Version);

    private sealed record RegisterSegment(ushort StartAddress, ushort[] Values);

    private sealed class PollBlock(
        string deviceName,
        byte unitId,
        ModbusDataArea dataArea,
        ushort startAddress)
    {
        public string DeviceName { get; } = deviceName;

        public byte UnitId { get; } = unitId;

        public ModbusDataArea DataArea { get; } = dataArea;

        public ushort StartAddress { get; } = startAddress;

        /// <summary>
        /// Exclusive end address, raised as channels are added.
        /// </summary>
        public int EndAddress { get; set; } = startAddress;

        /// <summary>
        /// The checked cast cannot fail within BuildPollBlocks' 2000 and 125 span limits.
        /// </summary>
        public ushort Length => checked((ushort)(EndAddress - StartAddress));

        public List<DeviceChannel> Channels { get; } = [];
    }

    /// <summary>
    /// NextDueUtc and NextValue are changed in place by PromoteDueWork under _queueLock.
    /// </summary>
    private sealed class ScheduledSequence
    {
        public DeviceChannel Channel { get; private init; } = null!;

        public SequenceKind Kind { get; private init; }

        public DateTime NextDueUtc { get; set; }

        public DateTime StartUtc { get; private init; }

        public TimeSpan Duration { get; private init; }

        public TimeSpan HighDuration { get; private init; }

        public TimeSpan LowDuration { get; private init; }

        public double StartValue { get; private init; }

        public double TargetValue { get; private init; }

        /// <summary>
        /// For pulse trains this toggles between 0 and 1 after each step.
        /// </summary>
        public double NextValue { get; set; }

        // Every new command increments the channel version. A sequence stores that
        // number and is removed or ignored as soon as a later command wins.
        public long Version { get; private init; }

        public static ScheduledSequence OneShot(DeviceChannel channel, double value, DateTime dueUtc, long version) =>
            new()
            {
                Channel = channel,
                Kind = SequenceKind.OneShot,
                NextDueUtc = dueUtc,
                NextValue = value,
                Version = version
            };

        /// <summary>
        /// NextValue starts at 0 because the train's first 1 is written by the caller, and the
        /// first due step ends the high phase.
        /// </summary>
        public static ScheduledSequence PulseTrain(DeviceChannel channel, DateTime dueUtc, TimeSpan highDuration, TimeSpan lowDuration, long version) =>
            new()
            {
                Channel = channel,
                Kind = SequenceKind.PulseTrain,
                NextDueUtc = dueUtc,
                NextValue = 0,
                HighDuration = highDuration,
                LowDuration = lowDuration,
                Version = version
            };

        /// <summary>
        /// NextDueUtc equals the start, so the first ramp step is emitted on the next promotion.
        /// </summary>
        public static ScheduledSequence Transition(DeviceChannel channel, double startValue, double targetValue, DateTime startUtc, TimeSpan duration, long version) =>
            new()
            {
                Channel = channel,
                Kind = SequenceKind.Transition,
                StartUtc = startUtc,
                NextDueUtc = startUtc,
                Duration = duration,
                StartValue = startValue,
                TargetValue = targetValue,
                Version = version
            };
    }
}
