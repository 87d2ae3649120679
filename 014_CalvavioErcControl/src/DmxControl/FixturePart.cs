/*
 * One light of a DMX fixture (one channel definition of the fixture) as the DMX module drives it.
 * It keeps an intensity, a colour and a colour temperature, each fading through a
 * TransitionChannel, and writes them into the output frame in the channel order that
 * DmxChannelLayout gives for its light type, with Resolution/8 bytes per channel (big-endian).
 * A running light pattern overrides the values frame by frame.
 */
using System.Diagnostics;
using System.Drawing;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcControl.Dispatcher;

namespace Calvavio.ErcControl.DmxControl;

/// <summary>
/// Commands and UpdatePattern only set targets on the transition channels. The values move toward
/// those targets when BuildPacketRecordingWrites or GetActualValue calls UpdateValue. The part has
/// no lock of its own; DmxDevice calls it under its _sync.
/// </summary>
internal abstract class FixturePart
{
    protected readonly TransitionChannel _intensity = new();
    protected readonly TransitionChannel _red = new();
    protected readonly TransitionChannel _green = new();
    protected readonly TransitionChannel _blue = new();
    protected readonly TransitionChannel _temperature = new();
    private readonly DmxChannelType[] _layout;
    private readonly int _startIndex;
    private readonly int _width;
    /// <summary>
    /// These fields hold the state of a running pattern. _pattern being null means none is running.
    /// </summary>
    private LightPattern _pattern;
    private bool _patternLoop;
    private double _patternIntensity;
    private double _patternSpeed;
    private long _patternStartedAt;
    private int? _patternByteValue;

    /// <summary>True when the last colour command set a temperature rather than a colour.</summary>
    protected bool UsesTemperature { get; set; }

    public string Id { get; }
    public LightType LightType { get; }

    protected FixturePart(string id, CfgDmxChannelDefinition definition, int startIndex)
    {
        Id = id;
        // A definition that is not a light resource, such as an output, is handled as a dimmer.
        LightType = definition.ResourceType == ResourceType.Light ? definition.LightType : LightType.Dimmer;
        _layout = DmxChannelLayout.ChannelTypes(definition);
        _startIndex = startIndex;
        // 16-bit resolution gives 2 bytes per channel. 8 bits, or anything below 16, gives 1 byte.
        // A zero or negative resolution still gives 1.
        _width = Math.Max(1, definition.Resolution / 8);
        // Colour starts at white and temperature at its midpoint, so an intensity-only command
        // lights a colour fixture white.
        _red.SetValue(1);
        _green.SetValue(1);
        _blue.SetValue(1);
        _temperature.SetValue(.5);
    }

    public bool HasPattern => _pattern is not null;

    public virtual void HandleCommand(DispatchableCommand command)
    {
        switch (command.CommandType)
        {
            // An output on a DMX device: the Designer's effects send On/Off, its output test SetHigh/SetLow.
            case CommandType.On:
            case CommandType.SetHigh:
            case CommandType.Off:
            case CommandType.SetLow:
                StopPattern();
                // On and SetHigh give 1, Off and SetLow give 0. Both take effect at once, without
                // fading.
                _intensity.SetValue(command.CommandType is CommandType.On or CommandType.SetHigh ? 1 : 0);
                break;
            case CommandType.Send:
            case CommandType.HardSetOutputAttributes:
            case CommandType.SetValue:
            case CommandType.SetValues:
            case CommandType.Fade:
                // An invalid command leaves both the values and any running pattern untouched.
                if (!LightCommandValue.IsValid(command))
                    return;
                command.TryGetAttribute("Duration", out TimeSpan duration);
                StopPattern();
                // Intensity comes from the first attribute present: ByteValue, then Intensity,
                // then Value. Color and Temperature are applied separately afterwards. If both are
                // given, Temperature is applied last, so UsesTemperature ends up true.
                if (command.TryGetAttribute("ByteValue", out int byteValue))
                    _intensity.SetByteValue(byteValue, duration);
                else if (command.TryGetAttribute("Intensity", out double intensity))
                    _intensity.SetValue(Math.Clamp(intensity, 0, 1), duration);
                else if (command.TryGetAttribute("Value", out object value))
                    SetFromValue(value, duration);
                if (command.TryGetAttribute("Color", out Color color))
                    SetColor(color, duration);
                if (command.TryGetAttribute("Temperature", out double temperature))
                    SetTemperature(temperature, duration);
                break;
        }
    }

    private void SetFromValue(object value, TimeSpan duration)
    {
        switch (value)
        {
            case bool on:
                _intensity.SetValue(on ? 1 : 0, duration);
                break;
            // An int is read as a byte level from 0 to 255, and a double as a fraction from 0 to
            // 1.
            case int level:
                _intensity.SetByteValue(Math.Clamp(level, 0, 255), duration);
                break;
            case double fraction:
                _intensity.SetValue(Math.Clamp(fraction, 0, 1), duration);
                break;
            case Color color:
                // A colour is split into a pure colour and a brightness. The brightness becomes
                // the intensity.
                color.SplitColorAndBrightness(out var pure, out var brightness);
                _intensity.SetValue(brightness, duration);
                SetColor(pure, duration);
                break;
        }
    }

    protected void SetColor(Color color, TimeSpan duration)
    {
        UsesTemperature = false;
        _red.SetValue(color.R / 255d, duration);
        _green.SetValue(color.G / 255d, duration);
        _blue.SetValue(color.B / 255d, duration);
    }

    protected void SetTemperature(double temperature, TimeSpan duration)
    {
        UsesTemperature = true;
        _temperature.SetValue(Math.Clamp(temperature, 0, 1), duration);
    }

    public void StartPattern(LightPattern pattern, bool loop, double intensity, double speedFactor, long startedAt, int? byteValue)
    {
        _pattern = pattern;
        _patternLoop = loop;
        // An intensity that is not finite becomes 1, and otherwise it is clamped to 0–1. A zero,
        // negative or NaN speed becomes 1.
        _patternIntensity = double.IsFinite(intensity) ? Math.Clamp(intensity, 0, 1) : 1;
        _patternSpeed = speedFactor > 0 ? speedFactor : 1;
        _patternStartedAt = startedAt;
        _patternByteValue = byteValue;
        // The first pattern frame is applied at once, so the part does not wait for the next tick.
        UpdatePattern(startedAt);
    }

    public void StopPattern() => _pattern = null;

    public void UpdatePattern(long now)
    {
        if (_pattern is null)
            return;
        // Elapsed time is scaled by the speed. At speed 2, three real seconds are six seconds of
        // pattern time. A null frame means a non-looping pattern has ended; the part then keeps
        // its last values.
        var frame = _pattern.FrameAt(Stopwatch.GetElapsedTime(_patternStartedAt, now) * _patternSpeed, _patternLoop);
        if (frame is null)
        {
            StopPattern();
            return;
        }
        // A frame without intensity counts as 1. With a ByteValue, level 0.5 and byte value 200
        // give SetByteValue(100). Otherwise the level is scaled by the pattern intensity.
        var level = frame.Intensity ?? 1;
        if (_patternByteValue is { } byteValue)
            _intensity.SetByteValue((int)Math.Round(level * byteValue), TimeSpan.Zero);
        else
            _intensity.SetValue(level * _patternIntensity);
        // Within a frame, a colour takes precedence over a temperature. A frame with neither
        // leaves the colour unchanged.
        if (frame.Color is { } color)
            SetColor(color, TimeSpan.Zero);
        else if (frame.Temperature is { } temperature)
            SetTemperature(temperature, TimeSpan.Zero);
    }

    public void BuildPacket(byte[] frame) => BuildPacketRecordingWrites(frame, null);

    /// <summary>
    /// When writes is not null, each written range is recorded as (index, width).
    /// </summary>
    public void BuildPacketRecordingWrites(byte[] frame, List<(int Index, int Width)> writes)
    {
        _intensity.UpdateValue();
        _red.UpdateValue();
        _green.UpdateValue();
        _blue.UpdateValue();
        _temperature.UpdateValue();
        // A master dimmer is a layout with more than one channel, one of them a Dimmer. The colour
        // channels then run at full level and the Dimmer channel alone carries the intensity.
        var hasMasterDimmer = _layout.Length > 1 && _layout.Contains(DmxChannelType.Dimmer);
        var colourLevel = hasMasterDimmer ? 1 : _intensity.CurrentValue;
        var (red, green, blue, white, cold, warm) = GetComponents();
        for (var i = 0; i < _layout.Length; i++)
        {
            var index = _startIndex + i * _width;
            // A channel that would run past the end of the frame stops the write. Channels written
            // before it stay in the frame.
            if (index + _width > frame.Length)
                return;
            // An 8-bit dimmer with an exact byte target writes that byte directly rather than a
            // rounded fraction.
            if (_layout[i] == DmxChannelType.Dimmer && _width == 1 && _intensity.ExactByteTarget is { } exact)
            {
                frame[index] = (byte)exact;
                writes?.Add((index, 1));
                continue;
            }
            var fraction = _layout[i] switch
            {
                DmxChannelType.Dimmer or DmxChannelType.Control => _intensity.CurrentValue,
                DmxChannelType.Red => red * colourLevel,
                DmxChannelType.Green => green * colourLevel,
                DmxChannelType.Blue => blue * colourLevel,
                DmxChannelType.White => white * colourLevel,
                DmxChannelType.ColdWhite => cold * colourLevel,
                DmxChannelType.WarmWhite => warm * colourLevel,
                DmxChannelType.Cyan => (1 - red) * colourLevel,
                DmxChannelType.Magenta => (1 - green) * colourLevel,
                DmxChannelType.Yellow => (1 - blue) * colourLevel,
                _ => _intensity.CurrentValue,
            };
            Write(frame, index, _width, fraction);
            writes?.Add((index, _width));
        }
    }

    /// <summary>
    /// Colour components before intensity. A temperature on a light with white channels lights
    /// only those; a light with only colour channels shows the temperature as a colour.
    /// </summary>
    protected virtual (double Red, double Green, double Blue, double White, double Cold, double Warm) GetComponents()
    {
        double red = _red.CurrentValue, green = _green.CurrentValue, blue = _blue.CurrentValue;
        // Only a ColdWhite channel decides whether the fixture counts as having white channels.
        var hasWhites = _layout.Contains(DmxChannelType.ColdWhite);
        if (UsesTemperature)
        {
            // Temperature t goes to cold = t and warm = 1 − t, with the colour channels dark. For
            // example, 0.25 gives cold 0.25 and warm 0.75.
            if (hasWhites)
                return (0, 0, 0, 0, _temperature.CurrentValue, 1 - _temperature.CurrentValue);
            var color = ColorHelper.ColorFromLightTemperature(_temperature.CurrentValue);
            (red, green, blue) = (color.R / 255d, color.G / 255d, color.B / 255d);
        }
        var white = 0d;
        if (_layout.Contains(DmxChannelType.White))
        {
            // The common part of red, green and blue moves to the white channel. For example, (1,
            // 0.5, 0.2) becomes white 0.2 and colour (0.8, 0.3, 0).
            white = Math.Min(red, Math.Min(green, blue));
            (red, green, blue) = (red - white, green - white, blue - white);
        }
        return (red, green, blue, white, 0, 0);
    }

    private static void Write(byte[] frame, int index, int width, double fraction)
    {
        // For 2 bytes the maximum is 65535. A fraction of 0.5 gives Math.Round(32767.5) = 32768,
        // written as 0x80, 0x00, high byte first.
        var max = width >= 8 ? ulong.MaxValue : (1UL << (8 * width)) - 1;
        var value = (ulong)Math.Round(Math.Clamp(fraction, 0, 1) * max);
        for (var position = width - 1; position >= 0; position--)
        {
            frame[index + position] = (byte)value;
            value >>= 8;
        }
    }

    /// <summary>
    /// A colour (scaled by intensity) for colour lights, the intensity fraction for the others.
    /// </summary>
    public virtual object GetActualValue()
    {
        _intensity.UpdateValue();
        // Types without colour report their intensity as a double. The other types report a Color.
        if (LightType is LightType.Dimmer or LightType.SingleColor or LightType.Function or LightType.Position or LightType.None)
            return _intensity.CurrentValue;
        var (red, green, blue, white, _, _) = GetComponents();
        var level = _intensity.CurrentValue;
        // In temperature mode the colour is recomputed from the temperature. Otherwise the white
        // component is added back into red, green and blue. The result is scaled by intensity, so
        // pure red at 0.5 gives (128, 0, 0).
        Color color = UsesTemperature
            ? ColorHelper.ColorFromLightTemperature(_temperature.CurrentValue)
            : Color.FromArgb(ToByte(red + white), ToByte(green + white), ToByte(blue + white));
        return Color.FromArgb(ToByte(color.R / 255d * level), ToByte(color.G / 255d * level), ToByte(color.B / 255d * level));
    }

    private static int ToByte(double fraction) => (int)Math.Round(Math.Clamp(fraction, 0, 1) * 255);
}

/// <summary>
/// A light of any type other than CCT.
/// </summary>
internal sealed class FxLight(string id, CfgDmxChannelDefinition definition, int startIndex) : FixturePart(id, definition, startIndex);
