/*
 * The DMX output module of a DMX interface (Enttec Pro) or an ERC DMX box. Start makes one
 * fixture part for every light and output of the device (located through the device channel, the
 * fixture named by its GroupName and the fixture channel named by its ExternalObjectName),
 * subscribes them and the DMX groups that route to them, and starts the driver. A frame loop then
 * builds the 512-channel frame every FrameInterval: each part writes its bytes, running patterns
 * move on, lighting overrides are blended in, and the frame goes to the driver. Changed values are
 * reported to the DataPointManager. A diagnostic run replaces the frames with generated test
 * frames until it is stopped or expires.
 */
using System.Diagnostics;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcControl.Dispatcher;
using Calvavio.ErcControl.ErcBoxes;
using Calvavio.ErcControl.Lighting;
using Calvavio.ErcControl.Services;
using Calvavio.ErcPrimitives.Types;
using Serilog;

namespace Calvavio.ErcControl.DmxControl;

/// <summary>
/// Builds and sends the frames on a timer callback. Commands, lighting overrides and diagnostic
/// calls take the same _sync lock, so a frame never sees a half-applied change.
/// </summary>
public class DmxDevice : ControlModule, ICommandSubscriber, ILightingOverrideOutput
{
    /// <summary>
    /// At 25 ms a frame is built 40 times a second. GetStatus reports this as FrequencyHz: round(1
    /// / 0.025) = 40.
    /// </summary>
    public static readonly TimeSpan FrameInterval = TimeSpan.FromMilliseconds(25);
    /// <summary>
    /// Part values are checked for changes on every fourth frame, which is every 100 ms at the 25
    /// ms interval.
    /// </summary>
    private const int ReportEveryFrames = 4;

    private readonly UdpBoxManager _udpBoxManager;
    private readonly DriverFactory _driverFactory;
    private readonly DmxGroupManager _groupManager;
    private readonly LightPatternLibrary _patterns;
    private readonly Lock _sync = new();
    /// <summary>
    /// Keyed case-insensitively by object id. The definition and start index are kept so that an
    /// override can build an identical shadow part for the same channels.
    /// </summary>
    private readonly Dictionary<string, (FixturePart Part, CfgDmxChannelDefinition Definition, int StartIndex)> _parts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps a group object id to the parts of this device that its routes reach. A command for the
    /// group is applied to each member.
    /// </summary>
    private readonly Dictionary<string, List<FixturePart>> _groups = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds one override per object id that has received one. It is created lazily and cleared
    /// only by Stop.
    /// </summary>
    private readonly Dictionary<string, DmxLightingOverride> _overrides = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the last value handed to DataPointManager for each part, so a value is reported only
    /// when it changes.
    /// </summary>
    private readonly Dictionary<string, object> _reported = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Reused for every frame. Normal frames clear it before the parts write, and diagnostic runs
    /// fill it with generated values instead.
    /// </summary>
    private readonly byte[] _frame = new byte[DmxDiagnosticFrameGenerator.UniverseSize];
    /// <summary>
    /// Holds the last normally built frame after overrides, and is handed to every override when it
    /// blends. Diagnostic frames never update it.
    /// </summary>
    private readonly byte[] _previousOutput = new byte[DmxDiagnosticFrameGenerator.UniverseSize];
    private CfgDevice _device;
    private Timer _frameTimer;
    private long _frameCount;
    private DiagnosticRun _diagnostic;
    private DmxDiagnosticStatus _lastDiagnostic;

    public DmxDevice(UdpBoxManager udpBoxManager, DriverFactory driverFactory, DmxGroupManager groupManager, LightPatternLibrary patterns)
    {
        _udpBoxManager = udpBoxManager;
        _driverFactory = driverFactory;
        _groupManager = groupManager;
        _patterns = patterns;
    }

    internal override void Initialize(CfgDevice cfgDevice)
    {
        base.Initialize(cfgDevice);
        _device = cfgDevice;
    }

    /// <summary>
    /// The parts and groups are built under the lock. Subscribing, starting the driver and starting
    /// the timer happen after the lock is released.
    /// </summary>
    public override void Start(ResourceConfiguration resourceConfiguration)
    {
        lock (_sync)
        {
            foreach (var light in resourceConfiguration.Lights.Where(l => l.DeviceId == Id))
                AddPart(light.Id, light.ChannelId);
            foreach (var output in resourceConfiguration.Outputs.Where(o => o.DeviceId == Id))
                AddPart(output.Id, output.ChannelId);
            foreach (var route in _groupManager.GetRoutesForDevice(Id))
            {
                // A route joins its group only if a part of this device has the route's channel
                // id. Otherwise the route is skipped. If several parts share a channel id, only
                // the first one found joins.
                var member = _parts.Values.FirstOrDefault(p => GetChannelId(p.Part.Id) == route.ChannelId);
                if (member.Part == null)
                    continue;
                if (!_groups.TryGetValue(route.ObjectId, out var members))
                    _groups[route.ObjectId] = members = [];
                members.Add(member.Part);
            }
        }
        // A part that is also a group id is subscribed twice, once for each dictionary.
        foreach (var id in _parts.Keys.Concat(_groups.Keys))
            CommandDispatcher.Instance.Subscribe(id, this);

        InitDriver();
        // The due time is zero, so the first frame runs at once, then every 25 ms. Frames are
        // built even without a driver; only the send is skipped.
        _frameTimer = new Timer(_ => RunFrame(), null, TimeSpan.Zero, FrameInterval);
    }

    private readonly Dictionary<string, int> _channelIds = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// AddPart stores a channel id for every part it adds, so -1 is returned only for ids that are
    /// not parts.
    /// </summary>
    private int GetChannelId(string objectId) => _channelIds.TryGetValue(objectId, out var channelId) ? channelId : -1;

    private void AddPart(string objectId, int channelId)
    {
        // A part is located through three links: device channel, then the fixture named by the
        // channel's GroupName, then the definition named by ExternalObjectName. A broken link or a
        // blank object id logs a warning and adds nothing.
        var channel = _device.Channels.FirstOrDefault(c => c.Id == channelId);
        var fixture = channel == null ? null : _device.Fixtures.FirstOrDefault(f => f.Name == channel.GroupName);
        var definition = fixture?.Channels?.FirstOrDefault(d => d.Name == channel.ExternalObjectName);
        if (string.IsNullOrWhiteSpace(objectId) || definition == null)
        {
            Log.Warning("DMX channel not found. DeviceId: {DeviceId}, ChannelId: {ChannelId}", Id, channelId);
            return;
        }
        // The fixture's DMX channel is 1-based and the frame index is 0-based. For example, DMX
        // channel 10 with offset 3 gives index 10 − 1 + 3 = 12, which is DMX channel 13.
        var startIndex = fixture.DmxChannel - 1 + definition.Offset;
        // Adding the same object id again replaces the earlier part.
        _parts[objectId] = (DmxFixturePartFactory.Create(objectId, definition, startIndex), definition, startIndex);
        _channelIds[objectId] = channelId;
    }

    private void InitDriver()
    {
        // Any other device type leaves _driver unchanged. StartDriver then logs offline mode if it
        // is null.
        switch (_device.Type)
        {
            case DeviceType.CalvavioDmxBox:
                _driver = _udpBoxManager.GetDriver(_device.HardwareId, _device.Type, NumericId);
                break;
            case DeviceType.DmxEnttecPro:
                _driver = _driverFactory.Create(_device.Type, new DriverSettings
                {
                    HardwareId = _device.HardwareId,
                    SerialPort = _device.SerialPort,
                    NumericId = NumericId
                });
                break;
        }
        StartDriver();
    }

    private void StartDriver()
    {
        if (_driver == null)
        {
            Log.Error("Could not get a driver. Running in offline-mode. DeviceId: {DeviceId}", Id);
            return;
        }
        _driver.SetName(Id);
        _driver.Start(this, []);
        ConnectionStateChanged();
    }

    public override void HandleDiscoveredDevice(string hardwareId)
    {
        // Only a DMX box that had no driver at Start gets one here. Once a driver exists, later
        // discoveries of the same hardware are ignored.
        if (hardwareId == _device?.HardwareId && _driver == null && _device.Type == DeviceType.CalvavioDmxBox)
        {
            _driver = _udpBoxManager.GetDriver(_device.HardwareId, _device.Type, NumericId);
            StartDriver();
        }
    }

    public override void Stop()
    {
        // The timer is disposed and subscriptions are dropped before the state is cleared.
        _frameTimer?.Dispose();
        _frameTimer = null;
        foreach (var id in _parts.Keys.Concat(_groups.Keys))
            CommandDispatcher.Instance.Unsubscribe(id, this);
        lock (_sync)
        {
            // A running diagnostic is ended with a reason, so its final counts stay available from
            // GetDmxDiagnosticStatus.
            if (_diagnostic != null)
                EndDiagnostic("Device stopped");
            _parts.Clear();
            _groups.Clear();
            _overrides.Clear();
            _reported.Clear();
        }
        _driver?.Stop();
        _driver = null;
        ConnectionStateChanged();
    }

    public void HandleCommand(DispatchableCommand command)
    {
        lock (_sync)
        {
            // The group dictionary is checked first, so an id that names both a group and a part
            // is treated as a group.
            if (_groups.TryGetValue(command.ObjectId, out var members))
            {
                foreach (var member in members)
                    Apply(member, command);
            }
            else if (_parts.TryGetValue(command.ObjectId, out var part))
            {
                Apply(part.Part, command);
            }
        }
    }

    private void Apply(FixturePart part, DispatchableCommand command)
    {
        // Every command except PlayLightPattern goes straight to the part's own handling.
        if (command.CommandType != CommandType.PlayLightPattern)
        {
            part.HandleCommand(command);
            return;
        }
        // If the PatternFile attribute is missing or names no known pattern, the part and any
        // running pattern are left unchanged.
        if (!command.TryGetAttribute("PatternFile", out string patternFile) || !_patterns.TryGetPattern(patternFile, out var pattern))
        {
            Log.Warning("Light pattern {PatternFile} not found for {ObjectId}", patternFile, part.Id);
            return;
        }
        // Command attributes override the defaults. Loop falls back to the pattern's own Loop,
        // SpeedFactor and Intensity fall back to 1, and ByteValue to none.
        var loop = command.TryGetAttribute("Loop", out bool loopAttribute) ? loopAttribute : pattern.Loop;
        var speedFactor = command.TryGetAttribute("SpeedFactor", out double speed) ? speed : 1;
        int? byteValue = command.TryGetAttribute("ByteValue", out int level) ? level : null;
        var intensity = command.TryGetAttribute("Intensity", out double fraction) ? fraction : 1;
        part.StartPattern(pattern, loop, intensity, speedFactor, Stopwatch.GetTimestamp(), byteValue);
    }

    /// <summary>
    /// Only parts count as override targets. Group ids are not.
    /// </summary>
    public bool HasOverrideTarget(string objectId)
    {
        lock (_sync)
            return _parts.ContainsKey(objectId);
    }

    /// <summary>
    /// The timestamp is taken once, so every id in one call starts its fade at the same moment. Ids
    /// that are not parts of this device are skipped.
    /// </summary>
    public void SetLightingOverride(IReadOnlyList<string> objectIds, LightingOverrideSource source, LightingOverrideValue value, TimeSpan fade)
    {
        var now = Stopwatch.GetTimestamp();
        lock (_sync)
        {
            foreach (var objectId in objectIds)
            {
                if (!_parts.TryGetValue(objectId, out var part))
                    continue;
                if (!_overrides.TryGetValue(objectId, out var lightingOverride))
                {
                    // The override drives its own copy of the part, so the part keeps its commanded value.
                    var shadow = DmxFixturePartFactory.Create(objectId, part.Definition, part.StartIndex);
                    _overrides[objectId] = lightingOverride = new DmxLightingOverride(shadow);
                }
                lightingOverride.Set(source, value, fade, now);
            }
        }
    }

    private void RunFrame()
    {
        // If the lock is busy, for example with a command, an override or a slow previous frame,
        // this tick is skipped instead of waiting. Timer callbacks therefore never queue up behind
        // the lock.
        if (!_sync.TryEnter())
            return;
        // Changes are collected under the lock but reported after it is released, so
        // DataPointManager is never called while _sync is held.
        List<(string Id, object Value)> changes = null;
        try
        {
            var now = Stopwatch.GetTimestamp();
            if (_diagnostic != null)
            {
                // Expiry is checked only when a frame runs. The run ends on the first tick at or
                // after ExpiresAtUtc, and that same tick goes on to build a normal frame.
                if (DateTimeOffset.UtcNow >= _diagnostic.ExpiresAtUtc)
                {
                    EndDiagnostic("Expired");
                }
                else
                {
                    // The frame number is raised before Fill, so the first generated frame is
                    // number 1. Every generated frame is counted, but a frame counts as sent only
                    // when the driver returns true. Without a driver, no sends succeed.
                    _diagnostic.FrameNumber++;
                    _diagnostic.GeneratedFrameCount++;
                    DmxDiagnosticFrameGenerator.Fill(_frame, _diagnostic.Pattern, _diagnostic.FrameNumber);
                    if (_driver?.SendDmxValues(_frame) == true)
                    {
                        _diagnostic.SuccessfulSendCount++;
                        _diagnostic.LastSuccessfulSendAtUtc = DateTimeOffset.UtcNow;
                    }
                    // Returning here skips parts, overrides, _previousOutput and value reporting
                    // for as long as the run lasts.
                    return;
                }
            }

            // Bytes that no part writes are sent as zero.
            Array.Clear(_frame);
            // Parts write in dictionary order. Where two parts cover the same bytes, the one
            // written later wins.
            foreach (var (part, _, _) in _parts.Values)
            {
                part.UpdatePattern(now);
                part.BuildPacket(_frame);
            }
            foreach (var lightingOverride in _overrides.Values)
                lightingOverride.Apply(_frame, _previousOutput, now);
            _driver?.SendDmxValues(_frame);
            // The frame is copied only after it is sent, so the next frame's overrides see exactly
            // what was output this time.
            _frame.CopyTo(_previousOutput, 0);

            // Post-increment makes frames 0, 4, 8 and so on report values, which includes the very
            // first frame.
            if (_frameCount++ % ReportEveryFrames == 0)
            {
                foreach (var (part, _, _) in _parts.Values)
                {
                    var value = part.GetActualValue();
                    // Equals compares the boxed values by value, so a double or a Color counts as
                    // changed only when it differs. A part's first value is always reported.
                    if (!_reported.TryGetValue(part.Id, out var last) || !Equals(last, value))
                    {
                        _reported[part.Id] = value;
                        (changes ??= []).Add((part.Id, value));
                    }
                }
            }
        }
        catch (Exception e)
        {
            Log.Error(e, "DMX frame failed. DeviceId: {DeviceId}", Id);
        }
        finally
        {
            _sync.Exit();
        }
        foreach (var (id, value) in changes ?? [])
            DataPointManager.Instance.SetDataPointValue(id, value);
    }

    public DmxDiagnosticStatus StartDmxDiagnostic(DmxDiagnosticPattern pattern, int durationSeconds)
    {
        // A zero or negative duration is rejected before the lock is taken. A new start replaces
        // any running run without saving that run as the last one.
        if (durationSeconds <= 0)
            throw new ArgumentOutOfRangeException(nameof(durationSeconds), "The duration must be positive.");
        lock (_sync)
        {
            var now = DateTimeOffset.UtcNow;
            _diagnostic = new DiagnosticRun
            {
                Pattern = pattern,
                DurationSeconds = durationSeconds,
                StartedAtUtc = now,
                ExpiresAtUtc = now.AddSeconds(durationSeconds)
            };
            // A null stop reason makes the returned status active.
            return GetStatus(_diagnostic, null);
        }
    }

    public DmxDiagnosticStatus StopDmxDiagnostic()
    {
        lock (_sync)
        {
            if (_diagnostic != null)
                EndDiagnostic("Stopped");
            return GetDmxDiagnosticStatus();
        }
    }

    public DmxDiagnosticStatus GetDmxDiagnosticStatus()
    {
        lock (_sync)
            return _diagnostic != null ? GetStatus(_diagnostic, null) : _lastDiagnostic ?? new DmxDiagnosticStatus { DeviceId = Id };
    }

    /// <summary>
    /// Callers already hold _sync. The final status is saved before the run is dropped.
    /// </summary>
    private void EndDiagnostic(string reason)
    {
        _lastDiagnostic = GetStatus(_diagnostic, reason);
        _diagnostic = null;
    }

    /// <summary>
    /// IsActive is true exactly when no stop reason is given. FrequencyHz comes from FrameInterval,
    /// 40 at 25 ms.
    /// </summary>
    private DmxDiagnosticStatus GetStatus(DiagnosticRun run, string stopReason) => new()
    {
        DeviceId = Id,
        IsActive = stopReason == null,
        Pattern = run.Pattern,
        FrequencyHz = (int)Math.Round(1 / FrameInterval.TotalSeconds),
        DurationSeconds = run.DurationSeconds,
        StartedAtUtc = run.StartedAtUtc,
        ExpiresAtUtc = run.ExpiresAtUtc,
        LastGeneratedFrameNumber = run.FrameNumber,
        GeneratedFrameCount = run.GeneratedFrameCount,
        SuccessfulSendCount = run.SuccessfulSendCount,
        LastSuccessfulSendAtUtc = run.LastSuccessfulSendAtUtc,
        StopReason = stopReason
    };

    private sealed class DiagnosticRun
    {
        public DmxDiagnosticPattern Pattern;
        public int DurationSeconds;
        public DateTimeOffset StartedAtUtc;
        public DateTimeOffset ExpiresAtUtc;
        public uint FrameNumber;
        public long GeneratedFrameCount;
        public long SuccessfulSendCount;
        public DateTimeOffset? LastSuccessfulSendAtUtc;
    }
}
