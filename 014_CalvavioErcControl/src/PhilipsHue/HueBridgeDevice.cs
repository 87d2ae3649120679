/*
 * Queues dispatched light, relay and scene commands, plus lighting and scene override requests,
 * and applies them one at a time on a dedicated worker thread that owns a HueLightingOverrides
 * wrapper around the bridge driver. Initialize copies the configured channels, and Start then maps
 * object ids to those channels, obtains the driver from the manager, subscribes the ids with the
 * command dispatcher and launches the worker. Callers only enqueue and signal an auto-reset event,
 * so bridge writes for commands and overrides happen on the worker. Stop reverses Start in an
 * order that lets the worker finish before the driver is released, and driver callbacks return
 * through OutputChanged as data point values.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcControl.Dispatcher;
using Calvavio.ErcControl.Lighting;
using Calvavio.ErcPrimitives.Types;
using Serilog;

namespace Calvavio.ErcControl.PhilipsHue;

public class HueBridgeDevice : ControlModule, ICommandSubscriber, ILightingOverrideOutput
{
    /// <summary>
    /// Keyed by object id, ignoring case; each entry's Id is the Hue device id, and Guid.Empty
    /// means the light cannot be an override target.
    /// </summary>
    private readonly Dictionary<string, HueLightInfo> _lights;
    private readonly HueBridgeManager _bridgeManager;
    /// <summary>
    /// Filled only for output channels that carry a non-empty Hue device id; Invert flips the
    /// bool-to-0/1 mapping in both directions.
    /// </summary>
    private readonly Dictionary<string, (DeviceChannel Channel, bool Invert)> _outputs;
    private DeviceChannel[] _channels;
    private readonly ConcurrentQueue<QueuedHueWork> _hueCommandQueue;
    /// <summary>
    /// Auto-reset, so each Set releases one wait; the worker re-checks the queue on every pass
    /// rather than counting signals.
    /// </summary>
    private readonly AutoResetEvent _hueCommandEvent;
    /// <summary>
    /// Volatile so the worker thread sees the flag that Stop sets.
    /// </summary>
    private volatile bool _cancelThread;
    private Thread? _sendThread;
    /// <summary>
    /// Id of the first external Hue object for this device, or null when there is none; commands
    /// for it start scenes.
    /// </summary>
    private string? _sceneControllerObjectId;

    public HueBridgeDevice(HueBridgeManager _hueBridgeManager)
    {
        _bridgeManager = _hueBridgeManager;
        _lights = new Dictionary<string, HueLightInfo>(StringComparer.OrdinalIgnoreCase);
        _outputs = new Dictionary<string, (DeviceChannel Channel, bool Invert)>(StringComparer.OrdinalIgnoreCase);
        _hueCommandQueue = new ConcurrentQueue<QueuedHueWork>();
        _hueCommandEvent = new AutoResetEvent(false);
    }

    /// <summary>
    /// Null in offline mode or when the driver is of another type.
    /// </summary>
    private HueBridgeDriver? HueBridgeDriver => _driver as HueBridgeDriver;

    internal override void Initialize(CfgDevice cfgDevice)
    {
        base.Initialize(cfgDevice);
        // ObjectId is left unset here; Start stamps it on output channels.
        _channels = cfgDevice.Channels.Select(ch => new DeviceChannel
        {
            Id = ch.Id,
            ResourceType = ch.ResourceType,
            HueDeviceId = ch.HueDeviceId,
            HueDeviceType = ch.HueDeviceType
        }).ToArray();
    }

    public void HandleCommand(DispatchableCommand command)
    {
        // Only light-on commands are validated here; other types are queued unchecked and filtered
        // in ApplyCommand. The Designer's light test and light defaults send Send, the scripts
        // SetValues, for SetLightOn; the scripts send Fade for DynamicLightOn.
        if (command.CommandType is CommandType.SetLightOn or CommandType.DynamicLightOn or CommandType.Send
                or CommandType.SetValues or CommandType.Fade &&
            !LightCommandValue.IsValid(command, false))
        {
            Log.Warning("Rejected invalid light value for Hue object {ObjectId}", command.ObjectId);
            return;
        }

        // The item is enqueued before Set so a woken worker always finds it.
        _hueCommandQueue.Enqueue(new QueuedHueWork(command, null));
        _hueCommandEvent.Set();
    }

    public bool HasOverrideTarget(string objectId)
    {
        return _lights.TryGetValue(objectId, out var light) && light.Id != Guid.Empty;
    }

    public void SetLightingOverride(
        IReadOnlyList<string>? objectIds,
        LightingOverrideSource source,
        LightingOverrideValue value,
        TimeSpan fade)
    {
        // A null list targets every light; ids without a usable target are dropped first, so the
        // indexer lookup cannot miss.
        IEnumerable<HueLightInfo> lights = objectIds is null
            ? _lights.Values
            : objectIds.Where(HasOverrideTarget).Select(id => _lights[id]);
        // Deduplicated by Hue device id, so object ids "A" and "B" mapped to the same lamp yield
        // one channel.
        var channels = lights
            .Where(light => light.Id != Guid.Empty)
            .DistinctBy(light => light.Id)
            .Select(light => light.Channel)
            .ToArray();

        if (channels.Length == 0)
        {
            return;
        }

        // Without a driver the request is discarded rather than deferred.
        if (HueBridgeDriver is null)
        {
            Log.Warning("Lighting override cannot be sent because Hue bridge {DeviceId} is unavailable", Id);
            return;
        }

        _hueCommandQueue.Enqueue(new QueuedHueWork(null, new LightingOverrideRequest(channels, source, value, fade)));
        _hueCommandEvent.Set();
    }

    public void SetRoomSceneOverride(string objectId, Guid? scene)
    {
        if (!HasSceneController(objectId))
        {
            return;
        }

        _hueCommandQueue.Enqueue(new QueuedHueWork(null, null, new SceneOverrideRequest(scene, false)));
        _hueCommandEvent.Set();
    }

    public bool HasSceneController(string objectId)
    {
        return HueBridgeDriver is not null
            && !string.IsNullOrWhiteSpace(objectId)
            && string.Equals(_sceneControllerObjectId, objectId, StringComparison.OrdinalIgnoreCase);
    }

    public void SetHintSceneOverride(Guid? scene)
    {
        // Unlike the room scene, no scene-controller check is made before queueing.
        _hueCommandQueue.Enqueue(new QueuedHueWork(null, null, new SceneOverrideRequest(scene, true)));
        _hueCommandEvent.Set();
    }

    public override void Start(ResourceConfiguration resourceConfiguration)
    {
        _cancelThread = false;
        // Single throws unless this device appears exactly once in the configuration.
        var deviceConfig = resourceConfiguration.Devices.Single(u => u.Id == Id);
        foreach (var light in resourceConfiguration.Lights.Where(d => d.DeviceId == Id))
        {
            // Lights whose channel is not on this device are skipped; Add throws if an object id
            // repeats, ignoring case.
            var channel = _channels.FirstOrDefault(ch => ch.Id == light.ChannelId);
            if (channel is not null)
            {
                _lights.Add(light.Id, new()
                {
                    Id = channel.HueDeviceId,
                    HueType = channel.HueDeviceType,
                    Channel = channel
                });
            }
        }

        foreach (var output in resourceConfiguration.Outputs.Where(output => output.DeviceId == Id))
        {
            var channel = _channels.FirstOrDefault(ch => ch.Id == output.ChannelId &&
                ch.ResourceType == ResourceType.Output && ch.HueDeviceId != Guid.Empty);
            if (channel is not null)
            {
                // Stamped so OutputChanged can map a driver callback back to its object id.
                channel.ObjectId = output.Id;
                _outputs.Add(output.Id, (channel, output.Invert));
            }
        }

        _sceneControllerObjectId = resourceConfiguration.ExternalObjects
            .FirstOrDefault(d => d.DeviceId == Id && d.ObjectType == SmartObjectType.HueSceneController)?.Id;

        if (deviceConfig.Type == DeviceType.HueBridge)
        {
            // If no driver results, Start still subscribes and launches the worker, which then
            // drops every queued item.
            _driver = _bridgeManager.CreateBridgeDriver(deviceConfig.HardwareId, deviceConfig.HueApiKey) as HueBridgeDriver;
            if (_driver is not null)
            {
                _driver.Start(this, _channels);
                SetConnectionState(_driver.GetConnectionState());
            }
            else
            {
                Log.Error("Could not get an HUE Bridge. Running in offline-mode. DeviceId: {DeviceId}", Id);
            }
        }

        foreach (var objectId in _lights.Keys.Concat(_outputs.Keys))
        {
            CommandDispatcher.Instance.Subscribe(objectId, this);
        }
        if (!string.IsNullOrEmpty(_sceneControllerObjectId))
        {
            CommandDispatcher.Instance.Subscribe(_sceneControllerObjectId, this);
        }

        _sendThread = new Thread(SendCommandThread);
        _sendThread.Start();
    }

    private void SendCommandThread()
    {
        // Built on the worker itself; null in offline mode.
        var lightingOutput = HueBridgeDriver is null ? null : new HueLightingOverrides(HueBridgeDriver);
        while (!_cancelThread)
        {
            // One item per pass, so Update runs between items and active transitions keep
            // advancing while the queue drains.
            if (_hueCommandQueue.TryDequeue(out var work) && lightingOutput is not null)
            {
                try
                {
                    // Override requests win, then scene requests; the remaining items come only
                    // from HandleCommand, which always supplies Command.
                    if (work.Override is { } lightingOverride)
                    {
                        lightingOutput.Set(
                            lightingOverride.Channels,
                            lightingOverride.Source,
                            lightingOverride.Value,
                            lightingOverride.Fade);
                    }
                    else if (work.SceneOverride is { } sceneOverride)
                    {
                        if (sceneOverride.IsHint)
                        {
                            lightingOutput.SetHintScene(sceneOverride.Scene);
                        }
                        else
                        {
                            lightingOutput.SetRoomScene(sceneOverride.Scene);
                        }
                    }
                    else
                    {
                        ApplyCommand(lightingOutput, work.Command!);
                    }
                }
                catch (Exception ex)
                {
                    // Failures are logged per item so one bad command does not end the worker
                    // loop.
                    Log.Warning(ex, "Could not apply Hue lighting command. DeviceId: {DeviceId}", Id);
                }
            }

            lightingOutput?.Update();
            if (_hueCommandQueue.IsEmpty && !_cancelThread)
            {
                // With pending output the worker polls every 25 ms; otherwise it sleeps until an
                // enqueue or Stop sets the event, and a non-empty queue skips the wait entirely.
                _hueCommandEvent.WaitOne(lightingOutput?.HasPendingOutput == true ? 25 : Timeout.Infinite);
            }
        }

        // Runs on the worker after the loop exits, so it completes before Stop's Join returns and
        // before the driver is stopped.
        lightingOutput?.RestoreOnStop();
    }

    private void ApplyCommand(HueLightingOverrides output, DispatchableCommand command)
    {
        // Relays are matched first, then the scene controller, then lights; an id present in
        // several maps takes the first branch only.
        if (_outputs.TryGetValue(command.ObjectId, out var relay))
        {
            var value = GetOutputValue(command);
            if (value is not null)
            {
                // Example: On gives true; with Invert false, true == false is false, so 1
                // is sent, and with Invert true, 0 is sent.
                HueBridgeDriver!.SetOutput(relay.Channel, value == relay.Invert ? 0 : 1);
            }
            return;
        }
        if (command.ObjectId == _sceneControllerObjectId)
        {
            // A missing or non-Guid Scene attribute makes the command a no-op.
            if (command.TryGetAttribute("Scene", out string scene) && Guid.TryParse(scene, out var sceneId))
            {
                output.StartScene(sceneId);
            }

            return;
        }
        // Light objects accept only the light-on command types; anything else is ignored.
        if (!_lights.TryGetValue(command.ObjectId, out var light) ||
            command.CommandType is not (CommandType.SetLightOn or CommandType.DynamicLightOn or CommandType.Send
                or CommandType.SetValues or CommandType.Fade))
        {
            return;
        }

        // Each part is optional: a missing attribute passes null to CreateLightUpdate.
        double? brightness = LightCommandValue.TryGetIntensity(command, out var intensity)
            ? intensity
            : null;
        Color? color = command.TryGetAttribute("Color", out Color colorValue) ? colorValue : null;
        double? temperature = command.TryGetAttribute("Temperature", out double tempValue) ? tempValue : null;
        // A duration is only honoured for DynamicLightOn and Fade; SetLightOn ignores any Duration
        // attribute.
        var dynamicDuration = command.CommandType is CommandType.DynamicLightOn or CommandType.Fade &&
                              command.TryGetAttribute("Duration", out TimeSpan duration)
            ? (TimeSpan?)duration
            : null;

        output.SetGameLight(
            light.Channel,
            HueBridgeDriver.CreateLightUpdate(color, temperature, brightness),
            dynamicDuration);
    }

    internal static bool? GetOutputValue(DispatchableCommand command)
    {
        // The Designer's effects send On/Off/SetValue and its output test SetHigh/SetLow.
        // SetDigitalOutput and SetValue map any non-zero Value to true; without a Value attribute
        // the result is null and ApplyCommand sends nothing.
        return command.CommandType switch
        {
            CommandType.DigitalOn or CommandType.On or CommandType.SetHigh => true,
            CommandType.DigitalOff or CommandType.Off or CommandType.SetLow => false,
            CommandType.SetDigitalOutput or CommandType.SetValue when command.TryGetAttribute("Value", out int value) => value != 0,
            _ => null
        };
    }

    public override void Stop()
    {
        // Unsubscribing first stops new commands from arriving before the worker is shut down.
        foreach (var objectId in _lights.Keys.Concat(_outputs.Keys))
        {
            CommandDispatcher.Instance.Unsubscribe(objectId, this);
        }
        if (!string.IsNullOrEmpty(_sceneControllerObjectId))
        {
            CommandDispatcher.Instance.Unsubscribe(_sceneControllerObjectId, this);
        }
        _cancelThread = true;
        // Wakes a worker blocked in an infinite wait so it can see the cancel flag.
        _hueCommandEvent.Set();
        // Joining before the driver is stopped lets the worker's restore step still reach the
        // bridge.
        _sendThread?.Join();
        _sendThread = null;
        if (_driver != null)
        {
            _driver.Stop();
            _bridgeManager.ReleaseBridgeDriver(_driver);
            _driver = null;
        }
        // Items left in the queue are dropped, not applied.
        _hueCommandQueue.Clear();
        _lights.Clear();
        _outputs.Clear();
    }

    private void SetConnectionState(DeviceConnectionState connectionState)
    {
        ConnectionState = connectionState;
        if (connectionState == DeviceConnectionState.Connected)
        {
            // A status request follows a connected state.
            _driver?.RequestStatus();
        }
    }

    public override void OutputChanged(DeviceChannel channel, object value)
    {
        if (channel.ResourceType == ResourceType.Output)
        {
            // Relay feedback uses the same invert rule as ApplyCommand: true with Invert false
            // reports 1.
            if (channel.ObjectId is not null &&
                _outputs.TryGetValue(channel.ObjectId, out var relay) &&
                value is bool active)
            {
                DataPointManager.Instance.SetDataPointValue(channel.ObjectId, active == relay.Invert ? 0 : 1);
            }
            return;
        }
        // When several object ids share a lamp, only the first match is updated.
        var objectId = _lights
            .Where(l => l.Value.Id == channel.HueDeviceId)
            .Select(l => l.Key)
            .FirstOrDefault();
        if (!string.IsNullOrEmpty(objectId))
        {
            // Non-output channels must report a Color; any other value makes this cast throw
            // InvalidCastException.
            var color = (Color)value;
            DataPointManager.Instance.SetDataPointValue(objectId, color);
        }
    }

    /// <summary>
    /// One of the three payloads is set per item; SendCommandThread picks the branch by checking
    /// Override, then SceneOverride, then Command.
    /// </summary>
    internal readonly record struct QueuedHueWork(
        DispatchableCommand? Command,
        LightingOverrideRequest? Override,
        SceneOverrideRequest? SceneOverride = null);

    internal sealed record SceneOverrideRequest(
        Guid? Scene,
        bool IsHint);

    internal sealed record LightingOverrideRequest(
        DeviceChannel[] Channels,
        LightingOverrideSource Source,
        LightingOverrideValue Value,
        TimeSpan Fade);
}
