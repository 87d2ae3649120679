/*
 * Plays stored DMX scenes on DMX device lights when a DMX scene controller gets a scene
 * command, and turns scenes into override values for hints. Start indexes eligible lights, scenes
 * and nodes and subscribes to each node. HandleCommand then dispatches a pattern or static values
 * per light. One lock guards all three lookups, and Start clears them through Stop, so a restart
 * replaces the old configuration and subscriptions.
 */
using System.Drawing;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcControl.Dispatcher;
using Calvavio.ErcControl.Lighting;
using Calvavio.ErcPrimitives.Types;
using Serilog;

namespace Calvavio.ErcControl.DmxControl;

public sealed class DmxSceneControllerService(LightPatternLibrary patterns) : ICommandSubscriber
{
	private readonly Lock _sync = new();
	private readonly HashSet<string> _controllerIds = new(StringComparer.Ordinal);
	private readonly Dictionary<Guid, CfgDmxScene> _scenes = [];
	/// <summary>
	/// Maps light id to type, only for lights on DMX devices and excluding Dimmer and Position;
	/// both scene paths ignore lights not listed here.
	/// </summary>
	private readonly Dictionary<string, LightType> _lights = new(StringComparer.Ordinal);

	public string Id => "DmxSceneControllerService";

	/// <summary>
	/// All or nothing: one invalid, unplayable or repeated light rejects the whole scene, and
	/// targets is then left partly filled.
	/// </summary>
	public bool TryGetHintScene(string controllerId, Guid sceneId, out Dictionary<string, LightingOverrideValue> targets, out string error)
	{
		using var _ = _sync.EnterScope();
		targets = new(StringComparer.OrdinalIgnoreCase);
		if (!_controllerIds.Contains(controllerId) || !_scenes.TryGetValue(sceneId, out var scene))
		{
			error = $"DMX scene '{sceneId}' was not found on controller '{controllerId}'.";
			return false;
		}
		foreach (var light in scene.Lights ?? [])
		{
			if (light?.ObjectId is null || !_lights.TryGetValue(light.ObjectId, out var type) || !double.IsFinite(light.Intensity))
			{
				error = $"DMX scene '{scene.Name}' contains an invalid light target.";
				return false;
			}
			LightPattern? pattern = null;
			// Ultraviolet lights never take a pattern and are skipped when they have no static
			// value.
			if (type == LightType.Ultraviolet && !light.HasSceneValue)
				continue;
			if (type != LightType.Ultraviolet && !string.IsNullOrWhiteSpace(light.PatternFile))
				patterns.TryGetPattern(light.PatternFile, out pattern);
			if (!light.HasSceneValue && pattern is null)
			{
				error = $"DMX scene '{scene.Name}' has no playable settings for '{light.ObjectId}'.";
				return false;
			}
			// A light with only a pattern gets full intensity and no colour or temperature.
			var value = light.HasSceneValue ? GetStaticValue(light, type) : new(1, null, null);
			if (pattern is not null && light.PatternLoop is { } loop)
				pattern = pattern with { Loop = loop };
			// Keys compare ignoring case, so ids that differ only in case count as duplicates.
			if (!targets.TryAdd(light.ObjectId, value with { Pattern = pattern, PatternSpeedFactor = light.PatternSpeedFactor }))
			{
				error = $"DMX scene '{scene.Name}' contains '{light.ObjectId}' more than once.";
				return false;
			}
		}
		error = targets.Count == 0 ? $"DMX scene '{scene.Name}' is empty." : null;
		return error is null;
	}

	public void Start(ResourceConfiguration configuration)
	{
		using var _ = _sync.EnterScope();
		// Stop runs while this thread already holds the lock, which the lock allows.
		Stop();
		var ledControllerIds = configuration.Devices
			.Where(device => device.Type is DeviceType.DmxEnttecPro or DeviceType.CalvavioDmxBox)
			.Select(device => device.Id)
			.ToHashSet(StringComparer.Ordinal);
		foreach (var light in configuration.Lights)
		{
			// TryAdd keeps the first light or scene for a repeated id.
			if (!string.IsNullOrWhiteSpace(light.Id) && ledControllerIds.Contains(light.DeviceId) && light.LightType is not LightType.Dimmer and not LightType.Position)
				_lights.TryAdd(light.Id, light.LightType);
		}
		foreach (var scene in configuration.DmxScenes ?? [])
		{
			if (scene is not null && scene.Id != Guid.Empty)
				_scenes.TryAdd(scene.Id, scene);
		}
		foreach (var external in configuration.ExternalObjects)
		{
			// Add returns false for a repeated id, so each node is subscribed only once.
			if (external.ObjectType is SmartObjectType.DmxSceneController && !string.IsNullOrWhiteSpace(external.Id) && _controllerIds.Add(external.Id))
			{
				CommandDispatcher.Instance.Subscribe(external.Id, this);
			}
		}
	}

	public void Stop()
	{
		using var _ = _sync.EnterScope();
		foreach (var id in _controllerIds)
		{
			CommandDispatcher.Instance.Unsubscribe(id, this);
		}
		_controllerIds.Clear();
		_scenes.Clear();
		_lights.Clear();
	}

	public void HandleCommand(DispatchableCommand command)
	{
		// The Designer stores a scene command as PlayScene/PlayDmxScene (sequences) or Scene (room
		// defaults), with the same Scene and Duration attributes.
		if (command.CommandType is not (CommandType.ActivateDmxScene or CommandType.FadeDmxScene
		    or CommandType.PlayScene or CommandType.PlayDmxScene or CommandType.Scene)) return;
		using var _ = _sync.EnterScope();
		if (!_controllerIds.Contains(command.ObjectId)) return;

		if (!command.TryGetAttribute<string>("Scene", out var sceneId) || !Guid.TryParse(sceneId, out var id) || !_scenes.TryGetValue(id, out var scene))
		{
			Log.Warning("DMX scene {Scene} was not found for controller {ControllerId}", sceneId, command.ObjectId);
			return;
		}
		// Without a Duration the fade stays zero and values are set at once.
		command.TryGetAttribute<TimeSpan>("Duration", out var fade);
		foreach (var light in scene.Lights ?? [])
		{
			if (light is null || string.IsNullOrWhiteSpace(light.ObjectId) || !_lights.TryGetValue(light.ObjectId, out var type)) continue;
			ApplyLight(light, type, fade);
		}
	}

	private void ApplyLight(CfgDmxSceneLight light, LightType type, TimeSpan fade)
	{
		// A missing or unknown pattern falls back to static values with the requested fade, and a
		// light with neither is skipped.
		if (type != LightType.Ultraviolet &&
		    !string.IsNullOrWhiteSpace(light.PatternFile) &&
		    patterns.TryGetPattern(light.PatternFile, out var pattern))
		{
			var attributes = new Dictionary<string, object>
			{
				["PatternFile"] = light.PatternFile,
				["Loop"] = light.PatternLoop ?? pattern.Loop,
				["SpeedFactor"] = light.PatternSpeedFactor,
			};
			// The static value is set instantly, ignoring the fade, and its intensity is also
			// passed to the pattern.
			if (light.HasSceneValue && double.IsFinite(light.Intensity))
			{
				ApplyStatic(light, type, TimeSpan.Zero);
				AddIntensity(light, attributes);
			}
			CommandDispatcher.Instance.DispatchCommand(new(light.ObjectId, CommandType.PlayLightPattern, attributes));
		}
		else if (light.HasSceneValue && double.IsFinite(light.Intensity))
			ApplyStatic(light, type, fade);
	}

	private static void ApplyStatic(CfgDmxSceneLight light, LightType type, TimeSpan fade)
	{
		var attributes = new Dictionary<string, object>();
		AddIntensity(light, attributes);
		var value = GetStaticValue(light, type);
		// Temperature wins over colour; GetStaticValue sets at most one of them.
		if (value.Temperature is { } temperature)
			attributes["Temperature"] = temperature;
		else if (value.Color is { } color)
			attributes["Color"] = color;
		var command = CommandType.SetValues;
		// Ultraviolet lights never fade and always get SetValues.
		if (type != LightType.Ultraviolet && fade > TimeSpan.Zero)
		{
			command = CommandType.Fade;
			attributes["Duration"] = fade;
		}
		CommandDispatcher.Instance.DispatchCommand(new(light.ObjectId, command, attributes));
	}

	private static LightingOverrideValue GetStaticValue(CfgDmxSceneLight light, LightType type)
	{
		Color? color = null;
		double? temperature = null;
		// Cct always uses a temperature, with .5 for a non-finite value. RgbCct
		// uses one only when no colour is set. The colour types take the colour only when it is
		// '#' plus six characters that parse, otherwise white. Other types get neither.
		if (type == LightType.Cct || type == LightType.RgbCct && light.Color is null)
			temperature = double.IsFinite(light.Temperature) ? Math.Clamp(light.Temperature, 0, 1) : .5;
		else if (type is LightType.Rgb or LightType.SingleColor or LightType.RgbCct or LightType.RgbW)
		{
			var parsed = Color.White;
			color = light.Color is { Length: 7 } hex && hex[0] == '#' && ColorHelper.TryParse(hex, out parsed) ? parsed : Color.White;
		}
		var intensity = Math.Clamp(light.Intensity, 0, 1);
		return new(intensity, color, temperature) { ByteValue = light.UsePercentage ? null : ToByte(intensity) };
	}

	private static void AddIntensity(CfgDmxSceneLight light, Dictionary<string, object> attributes)
	{
		var intensity = Math.Clamp(light.Intensity, 0, 1);
		if (light.UsePercentage) attributes["Intensity"] = intensity;
		else attributes["ByteValue"] = ToByte(intensity);
	}

	/// <summary>
	/// 0.5 gives 127.5, rounded away from zero to 128; 1 gives 255.
	/// </summary>
	private static int ToByte(double intensity) => (int)Math.Round(intensity * 255, MidpointRounding.AwayFromZero);
}
