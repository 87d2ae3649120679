/*
 * Tracks what one light shows during a lighting override as two ramps, one for brightness and one
 * for color, each running from a start to a target over a duration timed with Stopwatch
 * timestamps. Apply starts new ramps from the value sampled at that moment, so a change in
 * mid-fade continues from where the light is. Sample gives the in-between state, and Resume gives
 * updates with their remaining durations so the light can finish its fades itself.
 */
using Calvavio.ErcControl.Lighting;

using System.Diagnostics;
using HueApi.Models;
using HueApi.Models.Requests;

namespace Calvavio.ErcControl.PhilipsHue;

/// <summary>
/// State for one light's lighting-override timeline.
/// </summary>
internal sealed class HueLightTimeline {
	readonly record struct Ramp<T>(T Start, T Target, long StartedAt, int Duration) {
		public Ramp(T value) : this(value, value, 0, 0) { }
		/// <summary>
		/// Rounds up, so a fade with under a millisecond left still counts as running; a ramp with
		/// zero duration is finished at once.
		/// </summary>
		public int Remaining(long now) => Duration == 0 ? 0 : Math.Max(0, (int)Math.Ceiling(Duration - Stopwatch.GetElapsedTime(StartedAt, now).TotalMilliseconds));
		/// <summary>
		/// The elapsed fraction is clamped, so sampling after the end returns the target.
		/// </summary>
		public T Sample(long now, Func<T, T, double, T> interpolate) => Duration == 0
			? Target
			: interpolate(Start, Target, Math.Clamp(Stopwatch.GetElapsedTime(StartedAt, now).TotalMilliseconds / Duration, 0, 1));
	}

	readonly HueLightSnapshot _snapshot;
	/// <summary>
	/// Brightness ramp; lights switched off ramp to zero.
	/// </summary>
	Ramp<double> _level;
	Ramp<HueAppearance> _appearance;
	bool _on;
	/// <summary>
	/// Last nonzero brightness, kept while the light is off so that switching it on restores that
	/// level.
	/// </summary>
	double _brightness;
	Gradient? _gradient;
	EffectsV2? _effects;

	public HueLightTimeline(HueLightSnapshot snapshot) {
		_snapshot = snapshot;
		_on = snapshot.On;
		_brightness = snapshot.Brightness;
		_level = new Ramp<double>(snapshot.On ? snapshot.Brightness : 0);
		_appearance = new Ramp<HueAppearance>(snapshot.Appearance);
		_gradient = snapshot.Gradient;
		_effects = snapshot.Effects;
	}

	public bool IsFading(long now) => _level.Remaining(now) > 0 || _appearance.Remaining(now) > 0;

	public void Apply(UpdateLight update, long now, int milliseconds) {
		if (update.On is not null || update.Dimming is not null) {
			_on = update.On?.IsOn ?? _on;
			if (update.Dimming is { Brightness: > 0 } dimming) {
				_brightness = dimming.Brightness;
			}
			// With a 1000 ms fade from 0 to 80 interrupted at 500 ms, the new ramp starts at 40.
			_level = new Ramp<double>(_level.Sample(now, HueAppearance.Lerp), _on ? _brightness : 0, now, milliseconds);
		}
		bool hasAppearance = update.Color?.Xy is not null || update.ColorTemperature?.Mirek is not null;
		if (hasAppearance) {
			var target = new HueAppearance(update.Color?.Xy, update.ColorTemperature?.Mirek);
			_appearance = new Ramp<HueAppearance>(_appearance.Sample(now, HueAppearance.Interpolate), target, now, milliseconds);
		}
		if (update.Gradient is not null || hasAppearance) {
			// A new color sent without a gradient clears the old gradient, because update.Gradient
			// is then null.
			_gradient = update.Gradient;
		}
		if (update.EffectsV2?.Action is not null) {
			_effects = update.EffectsV2;
		}
	}

	public UpdateLight Sample(long now) {
		double level = _level.Sample(now, HueAppearance.Lerp);
		// At level zero the update says off but still carries the stored brightness.
		var update = LevelUpdate(level > 0, level > 0 ? level : _brightness);
		SetAppearance(update, _appearance.Sample(now, HueAppearance.Interpolate));
		update.Gradient = _gradient;
		update.EffectsV2 = _effects;
		return update;
	}

	public IEnumerable<(UpdateLight Update, int Duration)> Resume(long now, long releaseTargetAt) {
		int levelRemaining = _level.Remaining(now);
		int colorRemaining = _appearance.Remaining(now);
		// A ramp counts only if it is still running at releaseTargetAt, while the durations are
		// measured from now.
		if (_level.Remaining(releaseTargetAt) > 0 && _appearance.Remaining(releaseTargetAt) > 0 && levelRemaining == colorRemaining) {
			// Both ramps end together: deliver them in one update
			var update = LevelUpdate(_on, _brightness);
			SetAppearance(update, _appearance.Target);
			yield return (update, levelRemaining);
			yield break;
		}
		if (_level.Remaining(releaseTargetAt) > 0) {
			yield return (LevelUpdate(_on, _brightness), levelRemaining);
		}
		if (_appearance.Remaining(releaseTargetAt) > 0) {
			var update = new UpdateLight();
			SetAppearance(update, _appearance.Target);
			yield return (update, colorRemaining);
		}
	}

	UpdateLight LevelUpdate(bool on, double brightness) => new() {
		On = new On { IsOn = on },
		Dimming = _snapshot.Dimmable ? new Dimming { Brightness = Math.Clamp(brightness, 0.1, 100) } : null,
	};

	static void SetAppearance(UpdateLight update, HueAppearance appearance) {
		if (appearance.Xy is not null) {
			update.Color = new Color { Xy = appearance.Xy };
		}
		else if (appearance.Mirek is { } mirek) {
			update.ColorTemperature = new ColorTemperature { Mirek = mirek };
		}
	}
}
