/*
 * Fades a temporary lighting override in and out on one fixture part's output frame. Set sends the
 * effective layer's values and optional pattern to the fixture, then records the bytes it writes
 * and the channels they occupy. Apply runs once per output frame and copies those bytes in, or
 * blends towards them while a fade runs.
 */
using System.Diagnostics;
using System.Drawing;
using Calvavio.ErcControl.Lighting;
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcControl.DmxControl;

internal sealed class DmxLightingOverride(FixturePart target)
{
	private readonly LightingOverrideLayers _layers = new();
	private readonly byte[] _targetFrame = new byte[512];
	private readonly byte[] _fromFrame = new byte[512];
	private readonly List<(int Index, int Width)> _channels = [];
	private long _startedAt;
	private TimeSpan _fade;
	private bool _fading;
	private bool _captureStart;
	private long _hintPatternStartedAt;

	public bool IsActive => _layers.Effective is not null || _fading;

	public void Set(
		LightingOverrideSource source,
		LightingOverrideValue? value,
		TimeSpan fade,
		long? timestamp = null)
	{
		if (source == LightingOverrideSource.Hint && value?.Pattern is not null)
			_hintPatternStartedAt = timestamp ?? Stopwatch.GetTimestamp();

		// Goes on when the effective layer changed, or when this pattern value is the effective
		// one, so setting the same pattern again restarts it.
		if (!_layers.Set(source, value) && (value?.Pattern is null || !ReferenceEquals(_layers.Effective, value)))
			return;

		target.StopPattern();
		_fade = fade;
		_fading = fade > TimeSpan.Zero;
		// Apply takes the start snapshot, so the fade begins from the output actually sent last.
		_captureStart = _fading;

		var active = _layers.Effective;
		// When the override is cleared, _channels keeps its last list, so Apply fades those same
		// channels back to the underlying frame.
		if (active is null)
			return;

		var parameters = new Dictionary<string, object>
		{
			["Color"] = active.Color ?? Color.White,
		};
		if (active.ByteValue is { } byteValue)
			parameters["ByteValue"] = byteValue;
		else
			parameters["Intensity"] = active.Intensity;
		if (active.Temperature is not null || target is FxCct)
		{
			parameters.Remove("Color");
			parameters["Temperature"] = active.Temperature ?? .5;
		}
		target.HandleCommand(new(target.Id, CommandType.SetValues, parameters));
		if (active.Pattern is { } pattern)
			target.StartPattern(pattern, pattern.Loop, active.Intensity, active.PatternSpeedFactor, _hintPatternStartedAt, active.ByteValue);
		RecordTargetFrame();
	}

	public void Apply(byte[] frame, byte[]? previousOutput, long now)
	{
		var hasTarget = _layers.Effective is not null;
		if (!hasTarget && !_fading)
			return;
		if (_layers.Effective?.Pattern is not null)
		{
			target.UpdatePattern(now);
			RecordTargetFrame();
		}

		if (_captureStart)
		{
			(previousOutput ?? frame).CopyTo(_fromFrame, 0);
			_startedAt = now;
			_captureStart = false;
		}

		// For a 2 s fade after 0.5 s, the fraction is 0.25.
		var fraction = _fading ? Stopwatch.GetElapsedTime(_startedAt, now) / _fade : 1;
		if (fraction >= 1)
		{
			_fading = false;
			// A finished release leaves the underlying frame untouched.
			if (!hasTarget)
				return;
			foreach (var (index, width) in _channels)
				Array.Copy(_targetFrame, index, frame, index, width);
			return;
		}
		var source = hasTarget ? _targetFrame : frame;
		foreach (var (index, width) in _channels)
		{
			var from = ReadValue(_fromFrame, index, width);
			var to = ReadValue(source, index, width);
			// Values are big-endian across width bytes: width 2 going from 256 to 768 at 0.25
			// gives 384, written as 0x01 then 0x80.
			var value = (ulong)Math.Round(from + ((decimal)to - from) * (decimal)fraction);
			for (var position = width - 1; position >= 0; position--)
			{
				frame[index + position] = (byte)value;
				value >>= 8;
			}
		}
	}

	private void RecordTargetFrame()
	{
		_channels.Clear();
		target.BuildPacketRecordingWrites(_targetFrame, _channels);
	}

	private static ulong ReadValue(byte[] frame, int index, int width)
	{
		var result = 0UL;
		for (var position = 0; position < width; position++)
			result = result << 8 | frame[index + position];
		return result;
	}
}
