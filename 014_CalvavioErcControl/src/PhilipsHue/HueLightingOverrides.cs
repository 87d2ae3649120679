/*
 * Decides, for each physical Hue light, whether the bridge shows game output or an override, and
 * sends the result. Set, SetRoomScene and SetHintScene only record requests. Update, called
 * repeatedly while HasPendingOutput is true, sends due overrides and applies requested scenes.
 * When an override ends, Update fades the light to the point its game timeline will have reached
 * and then resumes that timeline. SetGameLight and StartScene send game output straight to lights
 * that are not overridden, and for overridden lights they only advance the hidden timeline.
 */
using HueApi;
using HueApi.Models;
using HueApi.Models.Requests;
using Calvavio.ErcControl.Lighting;
using Serilog;
using System.Diagnostics;

namespace Calvavio.ErcControl.PhilipsHue;

/// <summary>Manages exclusive Hue overrides for light resources and native scene playback for other resources.</summary>
sealed internal class HueLightingOverrides {
    /// <summary>
    /// Per-light state keyed by physical light ID. Every ID in _overridden or _pending has an entry
    /// here, which is why Update, ApplyHidden and RestoreOnStop index it directly.
    /// </summary>
    private readonly Dictionary<Guid, Endpoint> _endpoints;
    /// <summary>
    /// _overridden holds lights whose game output is hidden, including lights still fading back.
    /// _pending holds lights whose Due time calls for a send in Update.
    /// </summary>
    private readonly HashSet<Guid> _overridden, _pending;
    private readonly SceneOverride _roomScene, _hintScene;
    private HueBridgeDriver _driver;
    /// <summary>
    /// Cache mapping grouped_light service IDs to physical light IDs; it stays null until Resolve
    /// first reads rooms and zones.
    /// </summary>
    private Dictionary<Guid, Guid[]> _groups;
    private const int NativeMinimumFade = 200;
    private const int RetryDelay = 1000;
    private const int SceneReleaseFade = 500;

    /// <summary>Creates overrides on the supplied bridge driver.</summary>
    public HueLightingOverrides(HueBridgeDriver driver) {
      _driver = driver;
      _endpoints = [];
      _overridden = [];
      _pending = [];
      _roomScene = new();
      _hintScene = new();
    }

    /// <summary>
    /// True while any light or scene override still has output waiting for Update, including
    /// retries and the second step of a release.
    /// </summary>
    public bool HasPendingOutput => _pending.Count > 0 || _roomScene.Due is not null || _hintScene.Due is not null;

    /// <summary>Sets or clears the exclusive request by owner for one or more light resources. Nothing is sent before the next <see cref="Update"/>.</summary>
    public void Set(DeviceChannel[] channels, LightingOverrideSource source, LightingOverrideValue? value, TimeSpan fade) {
      // A HashSet, so a light reached through several channels, such as a room and one of its
      // lights, is changed only once.
      var lights = new HashSet<Guid>();
      foreach (var channel in channels) {
        try {
          var ids = Resolve(channel);
          if (ids.Length == 0)
            Log.Warning("No physical Hue lights resolved for resource {ResourceId}", channel.HueDeviceId);
          lights.UnionWith(ids);
        } catch (Exception ex) {
          Log.Warning(ex, "Unable to resolve Hue override target {ResourceId}", channel.HueDeviceId);
        }
      }
      foreach (var id in lights) {
        Endpoint endpoint;
        // A baseline snapshot is fetched from the bridge only when setting a value. Clearing a
        // light that has no endpoint has nothing to undo and is skipped.
        try   { endpoint = GetEndpoint(id, value is not null); }
        catch (Exception ex) {
          Log.Warning(ex, "Unable to read the baseline state for Hue light {LightId}", id);
          continue;
        }
        if (endpoint is null) {
          if (value is not null)
            Log.Warning("Cannot override Hue light {LightId} without a baseline state", id);
          continue;
        }
        var before = endpoint.EffectiveOverride;
        endpoint.Layers.Set(source, value);
        // Only a change in the winning override schedules output, so repeating the same request
        // sends nothing.
        if (before != endpoint.EffectiveOverride)
          ScheduleOverride(id, endpoint, FadeMilliseconds(fade), _driver.GetLightSnapshot(id));
      }
    }

    /// <summary>Sets or clears Hue's exclusive explicit room scene by owner for all light resources.</summary>
    public void SetRoomScene(Guid? scene)
      => _roomScene.Request(scene);

    /// <summary>Sets or clears Hue's non-exclusive active context.</summary>
    public void SetHintScene(Guid? scene)
      => _hintScene.Request(scene);

    /// <summary>
    /// Makes the lights of the requested scene, or none when it is cleared, carry this scene layer.
    /// It releases lights that the previous scene touched but the new one does not.
    /// </summary>
    private void ApplySceneOverride(SceneOverride state, bool isHint) {
      var updates = new Dictionary<Guid, SceneLightUpdate>();
      if (state.RequestedScene is { } scene) {
        foreach (var (id, update, duration) in ReadScene(scene))
          updates[id] = new(update, duration);
        if (updates.Count == 0)
          throw new InvalidOperationException($"Hue scene {scene} contains no light actions.");
      }
      var newLights = updates.Keys.Where(id => !_overridden.Contains(id)).ToArray();
      var snapshots = new Dictionary<Guid, HueLightSnapshot>();
      // Snapshots are read before any endpoint changes, so the throws below leave state untouched
      // and UpdateSceneOverride can retry the whole step after RetryDelay.
      if (newLights.Length != 0) {
        foreach (var light in _driver.ReadRoomSceneLights().Where(light => newLights.Contains(light.Id)))
          snapshots[light.Id] = HueLightSnapshot.From(light);
        if (snapshots.Count != newLights.Length)
          throw new InvalidOperationException("Could not capture all Hue scene lights before applying the override.");
      }
      // The union includes lights from the previous request, which receive a null scene entry here
      // and may start a release.
      foreach (var id in state.Lights.Union(updates.Keys)) {
        var hadSnapshot = snapshots.TryGetValue(id, out var snapshot);
        if (!_endpoints.TryGetValue(id, out var endpoint)) {
          endpoint = new(snapshot!);
          _endpoints.Add(id, endpoint);
        }
        var before = endpoint.EffectiveOverride;
        if (isHint)
          endpoint.HintScene = updates.GetValueOrDefault(id);
        else
          endpoint.RoomScene = updates.GetValueOrDefault(id);
        if (before != endpoint.EffectiveOverride)
          ScheduleOverride(id, endpoint, SceneReleaseFade, hadSnapshot ? snapshot : null);
      }
      // Recorded so that the next request for this layer can release these lights.
      state.Lights = [.. updates.Keys];
    }

    private void ScheduleOverride(Guid id, Endpoint endpoint, int fade, HueLightSnapshot? actual) {
      var now = Stopwatch.GetTimestamp();
      // The timeline is reset to the measured state only when the light is newly overridden and
      // not mid-fade. A running game fade is kept so it can still be sampled on release.
      if (_overridden.Add(id) && !endpoint.Timeline.IsFading(now) && actual is { } snapshot)
        endpoint.Timeline = new(snapshot);
      endpoint.ReleaseFade = fade;
      endpoint.ReleaseStarted = null;
      // Due now makes the next Update send this light immediately.
      endpoint.Due = now;
      _pending.Add(id);
    }

    /// <summary>Applies game output to an unowned light resource or to the lights in an unowned group.</summary>
    public void SetGameLight(DeviceChannel channel, UpdateLight update, TimeSpan? fade) {
      // A null or zero fade becomes the 200 ms minimum.
      var duration = FadeMilliseconds(fade ?? TimeSpan.Zero);
      Guid[] lights;
      try   { lights = Resolve(channel); }
      catch (Exception ex) when (_overridden.Count == 0) {
        Log.Debug(ex, "Unable to resolve group membership for Hue resource {ResourceId}", channel.HueDeviceId);
        lights = [];
      }
      if (lights.Length == 0) {
        if (_overridden.Count == 0) {
          _driver.SendLight(channel.HueDeviceId, channel.HueDeviceType, update, duration);
        } else
          Log.Warning("Skipped unresolved Hue group {GroupId} while lighting is overridden", channel.HueDeviceId);
        return;
      }
      // If any member is overridden, the group command is split into per-light sends so the
      // overridden members are not touched.
      var ownsGroup = lights.Any(_overridden.Contains);
      var now = Stopwatch.GetTimestamp();
      // A failed group send returns before any timeline is updated, so the recorded game state
      // still matches the bridge.
      if (!ownsGroup && !_driver.SendLight(channel.HueDeviceId, channel.HueDeviceType, update, duration))
        return;
      foreach (var id in lights) {
        if (_overridden.Contains(id))
          ApplyHidden(id, update, now, duration);
        else {
          if (ownsGroup && !_driver.SendLight(id, "light", update, duration))
            continue;
          // Passing true fetches a baseline from the bridge if needed, so the timeline is tracked
          // even for lights the driver has not seen.
          GetEndpoint(id, true)?.Timeline.Apply(update, now, duration);
        }
      }
    }

    /// <summary>Applies a scene, preserving known game states for lights hidden by an active override.</summary>
    public void StartScene(Guid sceneId) {
      if (_overridden.Count == 0) {
        _driver.StartScene(sceneId);
        // The native scene changes lights outside the tracked timelines, so endpoints are dropped
        // and rebuilt from fresh snapshots on next use. Overridden lights never reach this branch.
        _endpoints.Clear();
        return;
      }
      var updates = ReadScene(sceneId);
      // The native scene is used only when it touches no overridden light. Otherwise each action
      // is sent per light so hidden lights keep their override.
      if (!updates.Any(item => _overridden.Contains(item.Id))) {
        _driver.StartScene(sceneId);
        foreach (var item in updates)
          _endpoints.Remove(item.Id);
        return;
      }
      var now = Stopwatch.GetTimestamp();
      foreach (var (id, update, duration) in updates) {
        if (_overridden.Contains(id))
          ApplyHidden(id, update, now, duration);
        else if (_driver.SendLight(id, "light", update, duration))
          GetEndpoint(id)?.Timeline.Apply(update, now, duration);
      }
    }

    /// <summary>
    /// Turns a bridge scene into per-light updates, skipping targets other than lights. An action
    /// without dynamics, or one shorter than 200 ms, gets 200 ms.
    /// </summary>
    private (Guid Id, UpdateLight Update, int Duration)[] ReadScene(Guid sceneId) {
      var updates = new List<(Guid, UpdateLight, int)>();
      foreach (var action in _driver.ReadScene(sceneId).Actions) {
        if (action.Target.Rtype != "light")
          continue;
        var lightAction = action.Action;
        var update = new UpdateLight {
          On = lightAction.On,
          Dimming = lightAction.Dimming,
          Color = lightAction.Color,
          ColorTemperature = lightAction.ColorTemperature,
          Gradient = lightAction.Gradient,
          EffectsV2 = lightAction.EffectsV2
        };
        var duration = Math.Max(lightAction.Dynamics?.Duration ?? 0, NativeMinimumFade);
        updates.Add((action.Target.Rid, update, duration));
      }
      return [.. updates];
    }

    /// <summary>Updates the internal state of a member of a hidden room or zone scene.</summary>
    private void ApplyHidden(Guid id, UpdateLight update, long now, int duration) {
      var endpoint = _endpoints[id];
      endpoint.Timeline.Apply(update, now, duration);
      var state = endpoint.EffectiveOverride;
      // Without an active override, a game command restarts the release with the remaining fade.
      if (state.Value is null && state.Override is null) {
        // Example: with a 500 ms release started 150 ms ago, the restart uses 350 ms. After 400
        // ms, 100 ms is raised to the 200 ms minimum.
        if (endpoint.ReleaseStarted is { } started)
          endpoint.ReleaseFade = Math.Max(NativeMinimumFade, endpoint.ReleaseFade - (int)Stopwatch.GetElapsedTime(started, now).TotalMilliseconds);
        // Clearing ReleaseStarted makes Update begin again at its first release step, sampling the
        // updated timeline.
        endpoint.ReleaseStarted = null;
        endpoint.Due = now;
        _pending.Add(id);
      }
    }

    private void UpdateSceneOverride(SceneOverride state, bool isHint) {
      // Due is null once a request has been applied, so an unchanged scene is read only once.
      if (state.Due is { } updateDue && Stopwatch.GetTimestamp() >= updateDue)
        try {
          ApplySceneOverride(state, isHint);
          state.Due = null;
        } catch (Exception ex) {
          Log.Warning(ex, "Could not apply Hue scene override {SceneId}", state.RequestedScene);
          state.Due = After(Stopwatch.GetTimestamp(), RetryDelay);
        }
    }

    /// <summary>Applies due scene-based overrides and restoration points.</summary>
    public void Update() {
      // Scene overrides run first so lights they schedule are sent in this same pass.
      UpdateSceneOverride(_roomScene, false);
      UpdateSceneOverride(_hintScene, true);
      // Iterates over a copy because sends remove IDs from _pending during the loop.
      var pending = _pending.ToArray();
      for (var i = 0; i < pending.Length; i++) {
        var id = pending[i];
        var now = Stopwatch.GetTimestamp();
        var endpoint = _endpoints[id];
        if (now < endpoint.Due)
          continue;
        var (legacy, roomSceneOverride) = endpoint.EffectiveOverride;
        if (legacy is not null || roomSceneOverride is not null) {
          // A scene layer sends its own stored update. Otherwise the override value is converted
          // using the light's baseline capabilities.
          var update = roomSceneOverride?.Update ?? endpoint.Capabilities.CreateOverride(legacy!);
          if (_driver.SendLight(id, "light", update, roomSceneOverride?.Duration ?? endpoint.ReleaseFade))
            _pending.Remove(id);
          else
            Retry(endpoint, now);
        } else {
          // A release has two steps. First it fades to where the timeline will be at the end of
          // the fade. After the fade it resumes the timeline's remaining changes.
          if (endpoint.ReleaseStarted is null) {
            var targetAt = After(now, endpoint.ReleaseFade);
            // Example: with a 500 ms fade, the light is sent the timeline sampled 500 ms ahead,
            // over 500 ms, so it arrives in step with the game.
            if (_driver.SendLight(id, "light", endpoint.Timeline.Sample(targetAt), endpoint.ReleaseFade)) {
              endpoint.ReleaseStarted = now;
              endpoint.ReleaseTargetAt = targetAt;
              endpoint.Due = After(Stopwatch.GetTimestamp(), endpoint.ReleaseFade);
            } else
              Retry(endpoint, now);
          } else if (endpoint.Timeline.Resume(now, endpoint.ReleaseTargetAt).ToArray().All(item => _driver.SendLight(id, "light", item.Update, item.Duration))) {
            _pending.Remove(id);
            // Leaving _overridden lets SetGameLight and StartScene drive this light directly
            // again.
            _overridden.Remove(id);
          } else {
            endpoint.ReleaseStarted = null;
            Retry(endpoint, now);
          }
        }
      }
    }

    /// <summary>Replaces any hidden room or zone scenes with the last known game state.</summary>
    public void RestoreOnStop() {
      var now = Stopwatch.GetTimestamp();
      // Send results are ignored. Lights remain in _overridden and _pending.
      foreach (var id in _overridden) {
        var endpoint = _endpoints[id];
        _driver.SendLight(id, "light", endpoint.Timeline.Sample(now), NativeMinimumFade);
      }
    }

    /// <summary>
    /// Returns null when no snapshot is known. Without refreshIfMissing only the driver's stored
    /// snapshots are used.
    /// </summary>
    private Endpoint? GetEndpoint(Guid id, bool refreshIfMissing = false) {
      if (_endpoints.TryGetValue(id, out var endpoint))
        return endpoint;
      var snapshot = _driver.GetLightSnapshot(id);
      if (snapshot is null && refreshIfMissing) {
        var response = _driver.Api.Light.GetByIdAsync(id).GetAwaiter().GetResult();
        if (!response.HasErrors && response.Data.FirstOrDefault() is { } light)
          snapshot = HueLightSnapshot.From(light);
      }
      if (snapshot is null)
        return null;
      endpoint = new(snapshot.Value);
      _endpoints.Add(id, endpoint);
      return endpoint;
    }

    /// <summary>Resolves a protocol device to physical light IDs.</summary>
    private Guid[] Resolve(DeviceChannel channel) {
      // A light resolves to itself without any bridge request.
      if (channel.HueDeviceType == "light")
        return [channel.HueDeviceId];
      if (_groups?.TryGetValue(channel.HueDeviceId, out var cached) == true)
        return cached;
      var api = _driver.Api;
      var lights = api.Light.GetAllAsync().GetAwaiter().GetResult();
      var rooms = api.Room.GetAllAsync().GetAwaiter().GetResult();
      var zones = api.Zone.GetAllAsync().GetAwaiter().GetResult();
      // Fails as a whole, so _groups keeps its previous contents when any list cannot be read.
      if (lights.HasErrors || rooms.HasErrors || zones.HasErrors)
        throw new InvalidOperationException("Could not read Hue room and zone membership.");
      // Lights read here are passed to SeedLightSnapshots.
      _driver.SeedLightSnapshots(lights.Data);
      var lightsByOwner = lights.Data
        .ToLookup(light => light.Owner?.Rid ?? Guid.Empty, light => light.Id);
      var physicalLights = lights.Data.Select(light => light.Id).ToHashSet();
      // The cache is rebuilt from scratch on every miss, so an ID that matches no group repeats
      // all these reads on each call.
      _groups = [];
      foreach (var room in rooms.Data)
        AddGroup(room.Services, room.Children);
      foreach (var zone in zones.Data)
        AddGroup(zone.Services, zone.Children);
      if (_groups.TryGetValue(channel.HueDeviceId, out cached))
        return cached;
      // The bridge home's grouped_light is mapped to every light read above.
      var home = api.BridgeHome.GetAllAsync().GetAwaiter().GetResult();
      if (!home.HasErrors)
        foreach (var service in home.Data.SelectMany(item => item.Services.Where(service => service.Rtype == "grouped_light")))
          _groups[service.Rid] = [.. physicalLights];
      return _groups.GetValueOrDefault(channel.HueDeviceId) ?? [];

      // A child that is itself a light is used directly. Any other child contributes the lights it
      // owns, and duplicates are removed.
      void AddGroup(IEnumerable<ResourceIdentifier> services, IEnumerable<ResourceIdentifier> children) {
        var groupedChildren = children.SelectMany(child => physicalLights.Contains(child.Rid)
          ? new[] { child.Rid }
          : lightsByOwner[child.Rid]).Distinct().ToArray();
        foreach (var service in services.Where(service => service.Rtype == "grouped_light"))
          _groups[service.Rid] = groupedChildren;
      }
    }

    private static int FadeMilliseconds(TimeSpan duration)
      => (int)Math.Clamp(duration.TotalMilliseconds, NativeMinimumFade, int.MaxValue);

    private static long After(long now, int milliseconds)
      => now + (long)(milliseconds * (double)Stopwatch.Frequency / 1000);

    private static void Retry(Endpoint endpoint, long now)
      => endpoint.Due = After(now, RetryDelay);

    private sealed class Endpoint {
      public Endpoint(HueLightSnapshot snapshot) {
        Layers = new();
        Capabilities = snapshot;
        Timeline = new(snapshot);
      }
      public LightingOverrideLayers Layers { get; }
      public SceneLightUpdate? RoomScene { get; set; }
      public SceneLightUpdate? HintScene { get; set; }
      /// <summary>
      /// A support or room preset in the layers outranks any scene. Otherwise the room scene wins
      /// over the hint scene, and the layers' value, possibly null, applies only when no scene is
      /// set.
      /// </summary>
      public (LightingOverrideValue? Value, SceneLightUpdate? Override) EffectiveOverride
        => Layers.HasSupportOrRoomPreset || (RoomScene ?? HintScene) is not { } scene
          ? (Layers.Effective, null)
          : (null, scene);
      /// <summary>
      /// The snapshot taken when the endpoint was created. It is kept for converting override
      /// values even after Timeline is replaced.
      /// </summary>
      public HueLightSnapshot Capabilities { get; }
      public HueLightTimeline Timeline { get; set; }
      public long Due { get; set; }
      public long? ReleaseStarted { get; set; }
      public long ReleaseTargetAt { get; set; }
      /// <summary>
      /// Fade in milliseconds, used both for sending the override value and for the release back to
      /// the timeline.
      /// </summary>
      public int ReleaseFade { get; set; }
    }

    /// <summary>Scene state transmitted by content or a native scene command.</summary>
    private sealed record SceneLightUpdate(UpdateLight Update, int Duration);

    /// <summary>Desired and applied room or zone scene override state.</summary>
    private sealed class SceneOverride {
      public Guid? RequestedScene { get; private set; }
      public HashSet<Guid> Lights { get; set; } = [];
      public long? Due { get; set; }

      public void Request(Guid? scene) {
        RequestedScene = scene;
        // Due now makes the next Update apply the request, even when the same scene is requested
        // again.
        Due = Stopwatch.GetTimestamp();
      }
    }
  }
