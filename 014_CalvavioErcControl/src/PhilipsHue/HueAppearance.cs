/*
 * Describes a light's color as either a CIE xy point or a mirek white temperature, and blends two
 * of them during fades. From prefers a valid mirek, then an xy point, then any reported mirek.
 */
using HueApi.Models;

namespace Calvavio.ErcControl.PhilipsHue;

internal readonly record struct HueAppearance(XyPosition? Xy, int? Mirek) {
	public static HueAppearance From(Color? color, ColorTemperature? temperature) {
		return temperature is { MirekValid: true, Mirek: { } mirek }
		    ? new HueAppearance(null, mirek)
		    : color?.Xy is { } xy
			    ? new HueAppearance(xy, null)
			    : new HueAppearance(null, temperature?.Mirek);
	}

	public static HueAppearance Interpolate(HueAppearance from, HueAppearance to, double fraction) {
		if (from.Xy is { } fromXy && to.Xy is { } toXy) {
			return new HueAppearance(new XyPosition { X = Lerp(fromXy.X, toXy.X, fraction), Y = Lerp(fromXy.Y, toXy.Y, fraction) }, null);
		}
		if (from.Mirek is { } fromMirek && to.Mirek is { } toMirek) {
			return new HueAppearance(null, (int)Math.Round(Lerp(fromMirek, toMirek, fraction)));
		}
		// Mixed kinds cannot be blended, so the value jumps to the target as soon as the fade
		// starts.
		return fraction == 0 ? from : to;
	}

	internal static double Lerp(double from, double to, double fraction) => from + (to - from) * fraction;
}
