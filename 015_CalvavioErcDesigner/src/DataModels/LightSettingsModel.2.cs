/*
 * Holds one light's output settings for a WPF view, raising PropertyChanged only when a value
 * really changes so bindings refresh. It converts these settings to and from lists of named
 * attributes. FromCommand builds settings from a command's percentage values. GetAttributes emits
 * an intensity-or-byte attribute plus a color or temperature attribute chosen by light type, and
 * SetAttributes reads such a list back. Equality and hashing both ignore Intensity whenever a byte
 * value is set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using ColorConverter = Calvavio.ErcBasicsUi.Converters.ColorConverter;

namespace Calvavio.ErcDesigner.DataModels;

/// <summary>
/// Represents mutable light settings (color, temperature, intensity or byte value).
/// </summary>
public class LightSettingsModel : INotifyPropertyChanged
{
    private Color _color = Colors.White;
    private double _temperature = 1.0;
    private double _intensity = 1.0;
    private bool _isRgbCctColor = true;
    /// <summary>
    /// Null selects intensity mode; a value selects byte mode, which GetAttributes and
    /// SetAttributes require to be between 0 and 255.
    /// </summary>
    private int? _byteValue = null;
    public int? ByteValue // If null, Intensity is used instead
    {
        get => _byteValue;
        set
        {
            if (_byteValue != value)
            {
                _byteValue = value;
                NotifyPropertyChanged();
                // ValueText is computed and has no setter of its own, so without this a bound
                // label would keep showing stale text.
                NotifyPropertyChanged(nameof(ValueText));
            }
        }
    }
    /// <summary>
    /// ByteValue 128 gives "128 Byte"; with no byte value, Intensity 0.25 gives 25, shown as "25%",
    /// with at most two decimals.
    /// </summary>
    public string ValueText => ByteValue.HasValue
        ? $"{ByteValue.Value} Byte"
        : $"{Intensity * 100:0.##}%";
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters can call this without
    /// arguments.
    /// </summary>
    protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    /// <summary>
    /// Gets or sets the RGBCCT Mode of the light settings.
    /// </summary>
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
    public System.Windows.Media.Color Color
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
                NotifyPropertyChanged(nameof(ValueText));
            }
        }
    }
    /// <summary>
    /// Determines whether the specified objects are equal.
    /// </summary>
    public static bool operator ==(LightSettingsModel left, LightSettingsModel right)
    {
        // Checking left first avoids calling Equals on null; two nulls are equal, while a null
        // right side makes Equals return false.
        if (left is null)
        {
            return right is null;
        }
        return left.Equals(right);
    }

    /// <summary>
    /// Determines whether the specified objects are not equal.
    /// </summary>
    public static bool operator !=(LightSettingsModel left, LightSettingsModel right)
    {
        return !(left == right);
    }

    /// <summary>
    /// Assigns through the setters, so only properties that actually differ raise notifications;
    /// other must not be null.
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
        if (obj is LightSettingsModel other)
        {
            // Intensity is compared only when neither side has a byte value, since ByteValue
            // equality is already required: two byte-mode instances with ByteValue 10 and
            // Intensity 0.3 versus 0.8 are equal.
            return Color == other.Color
                   && Temperature == other.Temperature
                   && ByteValue == other.ByteValue
                   && (ByteValue.HasValue || Intensity == other.Intensity)
                   && RgbCctModeIsColor == other.RgbCctModeIsColor;
        }
        return false;
    }

    public static LightSettingsModel FromCommand(CommandModel command)
    {
        // Command percentages become fractions, so PercentageAttribute 75 gives Intensity 0.75 and
        // TemperatureAttribute 40 gives Temperature 0.4.
        var settings = new LightSettingsModel
        {
            Color = command.ColorAttribute,
            Temperature = command.TemperatureAttribute / 100.0,
            Intensity = command.PercentageAttribute / 100.0,
            ByteValue = command.UseByteValue ? command.ByteValue : (int?)null,
            RgbCctModeIsColor = command.RgbCctModeIsColor
        };
        return settings;
    }

    public override int GetHashCode()
    {
        // Intensity is replaced by 0.0 in byte mode, matching Equals, so instances that compare
        // equal also hash alike.
        return HashCode.Combine(Color, Temperature, ByteValue.HasValue ? 0.0 : Intensity, ByteValue, RgbCctModeIsColor);
    }

    public AttributeModel[] GetAttributes(Calvavio.ErcBasics.Types.LightType lightType)
    {
        // An out-of-range byte value throws here rather than being clamped, so nothing invalid is
        // emitted.
        if (ByteValue.HasValue && (ByteValue.Value < 0 || ByteValue.Value > 255))
        {
            throw new InvalidOperationException("ByteValue must be an integer between 0 and 255.");
        }

        var attributes = new List<AttributeModel>();
        // The first attribute is either the byte value or the intensity, never both.
        var attribute1 = ByteValue.HasValue
            ? new AttributeModel { Attribute = "ByteValue", Value = ByteValue.Value }
            : new AttributeModel { Attribute = "Intensity", Value = Intensity };
        attributes.Add(attribute1);

        // Convert System.Windows.Media.Color to System.Drawing.Color
        System.Drawing.Color drawingColor = ColorConverter.ToBasicColor(Color);

        // Light types other than the four listed get only the first attribute, with no color or
        // temperature.
        switch (lightType)
        {
            case Calvavio.ErcBasics.Types.LightType.RGBCCT:
                if (RgbCctModeIsColor)
                {
                    attributes.Add(new AttributeModel { Attribute = "Color", Value = drawingColor });
                }
                else
                {
                    attributes.Add(new AttributeModel { Attribute = "Temperature", Value = Temperature });
                }
                break;
            case Calvavio.ErcBasics.Types.LightType.CCT:
                attributes.Add(new AttributeModel { Attribute = "Temperature", Value = Temperature });
                break;
            case Calvavio.ErcBasics.Types.LightType.RGB:
            case Calvavio.ErcBasics.Types.LightType.NPX:
                attributes.Add(new AttributeModel { Attribute = "Color", Value = drawingColor });
                break;
        }

        return attributes.ToArray();
    }

    public void SetAttributes(IEnumerable<AttributeModel> attributes)
    {
        var attributeArray = attributes.ToArray();
        // More than one Intensity or ByteValue attribute is rejected; none at all is allowed and
        // leaves intensity mode at its default.
        var attributeCount = attributeArray.Count(
            x => x.Attribute == "Intensity" || x.Attribute == "ByteValue");
        if (attributeCount > 1)
        {
            throw new ArgumentException("Light settings require a single Intensity or ByteValue attribute.");
        }

        // Validation (model level)

        var byteAttribute = attributeArray.FirstOrDefault(x => x.Attribute == "ByteValue");
        // The value must be a boxed int: 255 passes, while 300 or a boxed long throws.
        if (byteAttribute is not null
            && !(byteAttribute.Value is int byteValue && byteValue >= 0 && byteValue <= 255))
        {
            throw new ArgumentException("ByteValue must be a whole integer between 0 and 255.");
        }
        // The cast cannot fail here because the check above has already proven the value is an
        // int.
        ByteValue = byteAttribute is not null
            ? (int)byteAttribute.Value
            : null;
        // Reusing the array keeps the queries below from enumerating the caller's sequence again.
        attributes = attributeArray;

        try
        {
            // Missing attributes fall back to 1.0. A value that is not a boxed double, such as a
            // boxed int, throws InvalidCastException, which is caught below.
            Intensity = attributes
                .Where(x => x.Attribute == "Intensity")
                .Select(x => (double)x.Value)
                .FirstOrDefault(1.0);

            Temperature = attributes
                .Where(x => x.Attribute == "Temperature")
                .Select(x => (double)x.Value)
                .FirstOrDefault(1.0);

            // Convert System.Drawing.Color to System.Windows.Media.Color
            Color = attributes
                .Where(x => x.Attribute == "Color")
                .Select(x => ColorConverter.ToMediaColor((System.Drawing.Color)x.Value))
                .FirstOrDefault(Colors.White);

            // Mode follows whether a Color attribute is present, mirroring how GetAttributes
            // chooses between Color and Temperature for RGBCCT lights.
            RgbCctModeIsColor = attributes.Any(x => x.Attribute == "Color");

        }
        catch (Exception ex)
        {
            // The error is logged rather than rethrown, so properties assigned before the failing
            // cast keep their new values. For example, if the Temperature cast fails, ByteValue
            // and Intensity are already updated, while Temperature, Color and the mode keep their
            // old values.
            Calvavio.Logging.TraceLog.Error("Exception in setting light attributes. Exception: " + ex.Message);
        }

    }
}
