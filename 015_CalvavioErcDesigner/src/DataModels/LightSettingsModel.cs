/*
 * Holds one cue's light settings as change-notifying properties and translates them in both
 * directions. FromCommand and SetAttributes fill the model from a command or an attribute list,
 * while GetAttributes and GetTestCommandAttributes turn it back into attributes chosen by
 * LightType. A non-null ByteValue takes the place of Intensity everywhere: it is emitted instead
 * of intensity, and equality and hashing then ignore Intensity. The text helpers build display
 * strings from a temperature or hue/saturation prefix followed by the level text, and
 * GetDmxWhitePreviewColor blends warm and cool white for previews.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcBasicsUi.Converters;
using Calvavio.ErcBasics.Helpers;
using Calvavio.Logging;
using System.Windows.Media;

namespace Calvavio.ErcDesigner.DataModels;

public class LightSettingsModel : INotifyPropertyChanged
{
    private Color _color = Colors.White;
    /// <summary>
    /// Temperature and Intensity are fractions where 1 is full, since FromCommand divides the
    /// command's 0–100 values by 100.
    /// </summary>
    private double _temperature = 1;
    private double _intensity = 1;
    /// <summary>
    /// Used only for RGBCCT lights: true sends Color, false sends Temperature.
    /// </summary>
    private bool _isRgbCctColor = true;
    /// <summary>
    /// Null means Intensity is the level. A value replaces Intensity in attributes, in ValueText
    /// and in equality.
    /// </summary>
    private int? _byteValue;

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public Color Color
    {
        get => _color;
        set
        {
            if (_color != value)
            {
                _color = value;

                NotifyPropertyChanged();
            }
        }
    }

    public double Temperature
    {
        get => _temperature;
        set
        {
            if (_temperature != value)
            {
                _temperature = value;

                NotifyPropertyChanged();
            }
        }
    }

    public double Intensity
    {
        get => _intensity;
        set
        {
            if (_intensity != value)
            {
                _intensity = value;

                NotifyPropertyChanged();
            }
        }
    }

    public int? ByteValue
    {
        get => _byteValue;
        set
        {
            if (_byteValue != value)
            {
                _byteValue = value;

                NotifyPropertyChanged();
            }
        }
    }

    public bool RgbCctModeIsColor
    {
        get => _isRgbCctColor;
        set
        {
            if (_isRgbCctColor != value)
            {
                _isRgbCctColor = value;

                NotifyPropertyChanged();
            }
        }
    }

    /// <summary>
    /// A byte value is shown raw, so 128 gives "128". Otherwise Intensity is shown as percentage
    /// text.
    /// </summary>
    public string ValueText => ByteValue is { } value ? $"{value}" : FormatIntensity(Intensity, false);

    /// <summary>
    /// RGBW, and RGBCCT in white mode, put the temperature before the level. Hue/saturation types
    /// put HSV first, and any other type shows the level alone.
    /// </summary>
    internal string GetValueText(LightType lightType)
    {
        return lightType switch
        {
            LightType.RgbW => FormatTemperature(Temperature, ValueText),
            LightType.RgbCct when !RgbCctModeIsColor => FormatTemperature(Temperature, ValueText),
            _ => HasHueSaturation(lightType) ? FormatHsv(Color.ToBasicColor(), ValueText) : ValueText
        };
    }

    /// <summary>
    /// RGBW is left out because it carries temperature rather than colour.
    /// </summary>
    internal static bool HasHueSaturation(LightType lightType)
    {
        return lightType is LightType.Rgb or LightType.HSI or LightType.RgbCct or LightType.NVDP;
    }

    internal static string FormatIntensity(double fraction, bool useByteValue)
    {
        // The fraction is scaled by 100 first, so 0.5 is passed as 50.
        return useByteValue ? $"{CommandModel.ToLightByteValue(fraction * 100)}" : $"{CommandModel.ToWholeLightPercentage(fraction * 100)}%";
    }

    internal static string FormatHsv(System.Drawing.Color color, string intensity)
    {
        // The HSV value component is discarded because the level text is passed in separately.
        ColorHelper.ColorToHSV(color, out var hue, out var saturation, out _);

        var value = $"H{hue:0} - S{CommandModel.ToWholeLightPercentage(saturation * 100)}";

        // With empty level text there is no trailing " - " separator.
        return string.IsNullOrEmpty(intensity) ? value : $"{value} - {intensity}";
    }

    internal static string FormatTemperature(double fraction, string intensity)
    {
        var value = $"T{CommandModel.ToWholeLightPercentage(fraction * 100)}";

        return string.IsNullOrEmpty(intensity) ? value : $"{value} - {intensity}";
    }

    internal static System.Windows.Media.Color GetDmxWhitePreviewColor(double temperature, double intensity)
    {
        static byte Mix(byte warmValue, byte coolValue, double temperature, double intensity)
        {
            // Interpolates linearly from warm (temperature 0) to cool (temperature 1), then scales
            // by intensity, and the byte cast truncates. For example, warm 200 and cool 100 at
            // temperature 0.5 give 150, which becomes 75 at intensity 0.5.
            return (byte)((warmValue + ((coolValue - warmValue) * temperature)) * intensity);
        }

        var warm = ColorHelper.GetDmxColor(DmxChannelType.WarmWhite);
        var cool = ColorHelper.GetDmxColor(DmxChannelType.ColdWhite);

        // Clamping keeps the mix between the two endpoint colours and within byte range.
        temperature = Math.Clamp(temperature, 0, 1);
        intensity = Math.Clamp(intensity, 0, 1);

        return System.Windows.Media.Color.FromRgb(
            Mix(warm.R, cool.R, temperature, intensity),
            Mix(warm.G, cool.G, temperature, intensity),
            Mix(warm.B, cool.B, temperature, intensity));
    }

    public static bool operator ==(LightSettingsModel? left, LightSettingsModel? right)
    {
        // Handles a null left side here so Equals is never called on null; two nulls compare
        // equal.
        if (left is null)
            return right is null;

        return left.Equals(right);
    }

    public static bool operator !=(LightSettingsModel? left, LightSettingsModel? right)
    {
        return !(left == right);
    }

    /// <summary>
    /// Assigns through the setters, so only the properties that actually change raise
    /// PropertyChanged.
    /// </summary>
    public void CopyFrom(LightSettingsModel other)
    {
        Color = other.Color;
        Temperature = other.Temperature;
        Intensity = other.Intensity;
        ByteValue = other.ByteValue;
        RgbCctModeIsColor = other.RgbCctModeIsColor;
    }

    public override bool Equals(object? obj)
    {
        if (obj is not LightSettingsModel other)
            return false;

        // Intensity is compared only when ByteValue is null, because only then does it affect the
        // output.
        return Color == other.Color && Temperature == other.Temperature && ByteValue == other.ByteValue && (ByteValue != null || Intensity == other.Intensity) && RgbCctModeIsColor == other.RgbCctModeIsColor;
    }

    /// <summary>
    /// Factory method to parse between a CommandModel object and a LightSettingsModel
    /// object without the complication of LightSettingsModel being properly instantiated.
    /// </summary>
    /// <param name="command">The CommandModel object from which to construct this light settings model</param>
    /// <returns>A light settings model object.</returns>
    public static LightSettingsModel FromCommand(CommandModel command)
    {
        // The byte value is taken only when the command's UseByteValue is set; otherwise the model
        // uses Intensity.
        return new LightSettingsModel
        {
            Color = command.ColorAttribute,
            Temperature = command.TemperatureAttribute / 100.0,
            Intensity = command.PercentageAttribute / 100.0,
            ByteValue = command.UseByteValue ? command.ByteValue : null,
            RgbCctModeIsColor = command.RgbCctModeIsColor
        };
    }

    public override int GetHashCode()
    {
        // Substitutes 0 for Intensity when ByteValue is set, matching Equals so that equal models
        // hash equally.
        return HashCode.Combine(Color, Temperature, ByteValue is not null ? 0 : Intensity, ByteValue, RgbCctModeIsColor);
    }

    internal DtoTypedAttribute[] GetTestCommandAttributes(LightType lightType)
    {
        // Throws in the same cases as GetAttributes.
        return GetAttributes(lightType).Select(attribute => 
        DtoTypedAttribute.FromValue(attribute.Attribute, attribute.Value)).ToArray();
    }

    public AttributeModel[] GetAttributes(LightType lightType)
    {
        // Rejects an out-of-range byte before any attributes are built.
        if (ByteValue is { } value && (value < 0 || value > 255))
            throw new InvalidOperationException("ByteValue must be an integer between 0 and 255.");

        // The first element is always exactly one level attribute, either Intensity or ByteValue.
        var attributes = new List<AttributeModel>
        {
            ByteValue is null
                ? new AttributeModel { Attribute = "Intensity", Value = Intensity }
                : new AttributeModel { Attribute = "ByteValue", Value = ByteValue.Value }
        };

        var color = Color.ToBasicColor();

        // Light types not listed here get only the level attribute.
        switch (lightType)
        {
            case LightType.Rgb:
            case LightType.HSI:
            case LightType.NVDP:
                attributes.Add(new AttributeModel { Attribute = "Color", Value = color });
                break;

            case LightType.RgbW:
                attributes.Add(new AttributeModel { Attribute = "Temperature", Value = Temperature });
                break;

            case LightType.RgbCct:
                // RGBCCT sends exactly one of Color or Temperature, selected by the mode.
                if (RgbCctModeIsColor)
                    attributes.Add(new AttributeModel { Attribute = "Color", Value = color });
                else
                    attributes.Add(new AttributeModel { Attribute = "Temperature", Value = Temperature });
                break;
        }

        return attributes.ToArray();
    }

    public void SetAttributes(IEnumerable<AttributeModel> attributes)
    {
        var attributeList = attributes.ToArray();

        // More than one level attribute is rejected. Having none is allowed, which leaves
        // ByteValue null and Intensity at 1.
        if (attributeList.Count(x => x.Attribute is "Intensity" or "ByteValue") > 1)
            throw new ArgumentException("Light settings require a single Intensity or ByteValue attribute.");

        var byteValueAttribute = attributeList.FirstOrDefault(x => x.Attribute == "ByteValue");

        // The value must be a boxed int; a double or long holding a whole number is still
        // rejected.
        if (byteValueAttribute is not null && (byteValueAttribute.Value is not int value || value < 0 || value > 255))
            throw new ArgumentException("ByteValue must be a whole integer between 0 and 255.");

        ByteValue = byteValueAttribute?.Value is int byteValue ? byteValue : null;

        // Reuses the array so the caller's enumerable is not enumerated again by the queries
        // below.
        attributes = attributeList;

        try
        {
            // Missing entries fall back to defaults: intensity and temperature 1, colour white.
            // The casts throw if a value has a different runtime type.
            Intensity = attributes.Where(x => x.Attribute == "Intensity").Select(x => (double)x.Value).FirstOrDefault(1);
            Temperature = attributes.Where(x => x.Attribute == "Temperature").Select(x => (double)x.Value).FirstOrDefault(1);
            Color = attributes.Where(x => x.Attribute == "Color").Select(x => ((System.Drawing.Color)x.Value).ToMediaColor()).FirstOrDefault(Colors.White);
            // The mode is colour exactly when a Color attribute is present, which mirrors
            // GetAttributes for RGBCCT. An RGBW attribute set therefore makes this false.
            RgbCctModeIsColor = attributes.Any(x => x.Attribute == "Color");
        }
        catch (Exception e)
        {
            // Cast failures are logged and not rethrown. ByteValue and any properties assigned
            // before the failing line keep their new values.
            TraceLog.Error($"Exception in setting light attributes. Exception: {e.Message}");
        }
    }
}
