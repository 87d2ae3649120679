using System.Drawing;
using HueApi.ColorConverters;
using HueApi.Models;
using Color = System.Drawing.Color;

namespace Calvavio.ErcControl.PhilipsHue;

internal static class HueApiColorHelper
{
    /// <summary>
    /// Translates (normalized) RGB (values range from 0.0 to 1.0) to a .NET Color.
    /// </summary>
    /// <param name="rgbColor"></param>
    /// <returns>The corresponding .NET Color.</returns>
    public static Color ToColor(this RGBColor rgbColor)
    {
        var color = Color.FromArgb((int)(rgbColor.R * 255), (int)(rgbColor.G * 255), (int)(rgbColor.B * 255));

        return color;
    }

    /// <summary>
    /// Converts a .NET Color into an RGBColor from its red, green and blue components.
    /// </summary>
    /// <param name="color"></param>
    /// <returns></returns>
    public static RGBColor ToRgbColor(this Color color)
    {
        var rgbColor = new RGBColor((int)color.R, (int)color.G, (int)color.B);

        return rgbColor;
    }

    /// <summary>
    /// Normalizes the color temperature between 0 and 1 based on the schema provided.
    /// </summary>
    /// <param name="temperature"></param>
    public static double? ToTemperature(this ColorTemperature temperature)
    {
        if (temperature.Mirek.HasValue)
        {
            var mirekValue = temperature.Mirek.Value;
            var mirekMinValue = temperature.MirekSchema.MirekMinimum;
            var mirekMaxValue = temperature.MirekSchema.MirekMaximum;

            temperature.MirekValid = mirekValue >= mirekMinValue && mirekValue <= mirekMaxValue;

            if (temperature.MirekValid)
            {
                return 1 - ((double)(mirekValue - mirekMinValue) / (mirekMaxValue - mirekMinValue));
            }
        }

        return null;
    }

    /// <summary>
    /// Uses the default Hue gamut scheme: mirekMinimum = 153, mirekMaximum = 500
    /// </summary>
    /// <param name="normalizedValue">A normalized value between 0 and 1.</param>
    public static ColorTemperature ToColorTemperature(this double normalizedValue)
    {
        normalizedValue = 1 - normalizedValue;

        var schema = new MirekSchema()
        {
            MirekMinimum = 153,
            MirekMaximum = 500,
        };

        if (normalizedValue < 0 || normalizedValue > 1)
        {
            return null;
        }

        var mirek = schema.MirekMinimum + (int)((schema.MirekMaximum - schema.MirekMinimum) * normalizedValue);

        var valid = mirek >= schema.MirekMinimum && mirek <= schema.MirekMaximum;

        var temperature = new ColorTemperature()
        {
            Mirek = mirek,
            MirekValid = valid,
            MirekSchema = schema,
        };

        return temperature;
    }
}
