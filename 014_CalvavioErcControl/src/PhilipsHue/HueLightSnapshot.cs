/*
 * Copies a bridge light's on state, brightness, color and capabilities into plain values, using
 * off and brightness 100 when the light reports none. It also turns a lighting override into a
 * light update that fits those capabilities.
 */
using HueApi.Models;
using HueApi.Models.Requests;
using Calvavio.ErcControl.Lighting;

namespace Calvavio.ErcControl.PhilipsHue;

internal readonly record struct HueLightSnapshot(bool On, double Brightness, HueAppearance Appearance, bool Dimmable, bool HasColor, int? MinMirek, int? MaxMirek) {
	public Gradient? Gradient { init; get; }
	public EffectsV2? Effects { init; get; }

	public static HueLightSnapshot From(Light light) {
		var snapshot = new HueLightSnapshot(light.On?.IsOn ?? false, light.Dimming?.Brightness ?? 100, HueAppearance.From(light.Color, light.ColorTemperature), light.Dimming is not null, light.Color is not null, light.ColorTemperature?.MirekSchema?.MirekMinimum, light.ColorTemperature?.MirekSchema?.MirekMaximum) {
			Gradient = light.Gradient?.Points?.Count > 0 ? new Gradient { Points = light.Gradient.Points, Mode = light.Gradient.Mode } : null,
			Effects = light.EffectsV2?.Status is { } status ? new EffectsV2 { Action = new EffectAction { Effect = status.Effect, Parameters = status.Parameters } } : null,
		};
		return snapshot;
	}

	public UpdateLight CreateOverride(LightingOverrideValue value) {
		// Brightness is floored at 0.1, so a small positive intensity still lights the lamp.
		var update = new UpdateLight {
			On = new On { IsOn = value.Intensity > 0 },
			Dimming = Dimmable && value.Intensity > 0 ? new Dimming { Brightness = Math.Max(0.1, value.Intensity * 100) } : null,
		};
		if (value.Intensity == 0) {
			return update;
		}
		if (value.Temperature is { } temperature && MinMirek is { } minMirek && MaxMirek is { } maxMirek) {
			// Temperature 0 maps to the maximum mirek and 1 to the minimum; with a range of 153 to
			// 454 and temperature 0.5, 454 - 150.5 = 303.5, which rounds to 304.
			update.ColorTemperature = new ColorTemperature { Mirek = (int)Math.Round(maxMirek - (maxMirek - minMirek) * temperature) };
		}
		else if (HasColor) {
			update.Color = HueBridgeDriver.ToHueColor(value.Color ?? System.Drawing.Color.White);
		}
		else if (MinMirek is { } lowestMirek && MaxMirek is { } highestMirek) {
			// When neither temperature nor color can be used, the light falls back to the middle
			// of its mirek range.
			update.ColorTemperature = new ColorTemperature { Mirek = (lowestMirek + highestMirek) / 2 };
		}
		return update;
	}
}
