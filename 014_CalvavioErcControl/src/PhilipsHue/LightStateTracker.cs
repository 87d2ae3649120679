/*
 * Keeps the latest known state of one light, filled by a full read through UpdateActualColor and
 * then patched by event-stream updates through ApplyEvent. After each change it works out the
 * visible color from on/off, brightness and xy color, and raises OnLightStateChanged when that
 * result differs. A lock guards the stored state, and the event is raised while the lock is held.
 */
using System;
using System.Drawing;
using HueApi.Models;
using HueApi.ColorConverters.Original.Extensions;
using System.Text.Json;
using Color = System.Drawing.Color;

namespace Calvavio.ErcControl.PhilipsHue;

/// <summary>
/// Accumulates Philips Hue light updates received as events.
/// </summary>
public class LightStateTracker {
	readonly object _stateLock = new();
	Light _lightState = new();
	bool _hasSnapshot;
	bool? _onStatus;

	/// <summary>
	/// Latest known state as plain values, or null before the first state read.
	/// </summary>
	internal HueLightSnapshot? GetSnapshot() {
		lock (_stateLock) {
			// ApplyEvent never sets the flag, so this stays null until UpdateActualColor has run.
			return _hasSnapshot ? HueLightSnapshot.From(_lightState) : null;
		}
	}

	public event EventHandler<LightStateEventArgs>? OnLightStateChanged;

	public DeviceChannel? Channel { get; set; }
	public string? HueType { get; set; }
	public Color ColorStatus { get; set; }

	/// <summary>
	/// Calculates the actual color by applying on/off and dimming over the base color,
	/// and notifies if the combined result changed.
	/// </summary>
	public void UpdateActualColor(Light? lightState) {
		if (lightState is null) {
			return;
		}
		lock (_stateLock) {
			_lightState = lightState;
			_hasSnapshot = true;
			PublishState(CalculateActualColor(_lightState));
		}
	}

	/// <summary>
	/// Merges an event state update into the light state.
	/// </summary>
	public void ApplyEvent(HueApi.Models.Responses.EventStreamData eventData) {
		if (eventData is null) {
			return;
		}
		// The event payload becomes a Light by serializing it to JSON and reading that JSON back.
		var lightData = JsonSerializer.Deserialize<Light>(JsonSerializer.Serialize(eventData));
		if (lightData is null) {
			return;
		}
		lock (_stateLock) {
			if (lightData.On is not null) {
				_lightState.On = lightData.On;
			}

			// Match the optional fields - only include what's in the event
			if (lightData.Dimming is not null) {
				_lightState.Dimming = lightData.Dimming;
			}
			if (lightData.ColorTemperature is not null) {
				if (lightData.ColorTemperature.MirekSchema is null) {
					// Events may leave out the mirek range, so the range already known is kept.
					lightData.ColorTemperature.MirekSchema = _lightState.ColorTemperature?.MirekSchema;
				}
				_lightState.ColorTemperature = lightData.ColorTemperature;
			}
			if (lightData.Color is not null) {
				if (_lightState.Color is null) {
					_lightState.Color = lightData.Color;
				}
				else {
					// Xy is always replaced, while the gamut values are kept when the event leaves
					// them out.
					_lightState.Color.Xy = lightData.Color.Xy;
					_lightState.Color.Gamut = lightData.Color.Gamut ?? _lightState.Color.Gamut;
					_lightState.Color.GamutType = lightData.Color.GamutType ?? _lightState.Color.GamutType;
				}
			}

			PublishState(CalculateActualColor(_lightState));
		}
	}

	static Color CalculateActualColor(Light lightState) {
		if (lightState.On?.IsOn == false) {
			return Color.Black;
		}
		// Brightness is a percentage; red at brightness 50 gives 255 × 0.5 = 127.5, which the byte
		// cast truncates to 127.
		double intensity = Math.Clamp((lightState.Dimming?.Brightness ?? 100) / 100, 0, 1);
		var color = lightState.Color is not null ? HueApiColorHelper.ToColor(lightState.ToRGBColor("LCT001")) : Color.White;
		return Color.FromArgb(255, (byte)(color.R * intensity), (byte)(color.G * intensity), (byte)(color.B * intensity));
	}

	void PublishState(Color actualColor) {
		bool? onStatus = _lightState.On?.IsOn;
		// MultiSync channels report changes of their on/off state only
		bool changed = Channel?.ResourceType == Calvavio.ErcBasics.Types.ResourceType.MultiSync ? _onStatus != onStatus : ColorStatus != actualColor;
		// The on state is stored on every call, so a MultiSync channel reports each switch only
		// once.
		_onStatus = onStatus;

		ColorStatus = actualColor;
		if (changed) {
			OnLightStateChanged?.Invoke(this, new LightStateEventArgs {
				Channel = Channel!,
				ActualColor = actualColor,
				ActualOn = onStatus,
			});
		}
	}
}

public class LightStateEventArgs : EventArgs {
	public DeviceChannel Channel { get; set; } = null!;
	public Color ActualColor { get; set; }
	public bool? ActualOn { get; set; }
}
