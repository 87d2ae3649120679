using System.Drawing;
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcBasics.Helpers;

public static class ColorHelper
{
    /// <summary>
    /// Parses a color value that could be either a named color (i.e. "Red") or in hex format (i.e "#FF0000").
    /// </summary>
    /// <param name="colorValue"></param>
    /// <returns></returns>
    public static Color Parse(string colorValue)
    {
        // Hex input is always given full alpha, so "#FF0000" becomes opaque red; a non-hex tail
        // makes uint.Parse throw.
        return colorValue.StartsWith('#')
            ? Color.FromArgb(unchecked((int)0xFF000000) | (int)uint.Parse(colorValue[1..], System.Globalization.NumberStyles.HexNumber))
            : Color.FromName(colorValue);
    }

    /// <summary>
    /// Any exception from parsing, including null input, results in false and a default colour.
    /// </summary>
    public static bool TryParse(string colorValue, out Color color)
    {
        try
        {
            color = Parse(colorValue);
            return true;
        }
        catch
        {
            color = default;
            return false;
        }
    }

    /// <summary>
    /// Converts a color object into a hex formatted string (i.e. "#FF0000").
    /// </summary>
    /// <param name="color"></param>
    /// <returns></returns>
    public static string ToHex(this System.Drawing.Color color)
    {
        // Alpha is masked off, so the result is always six hex digits of RGB.
        return "#" + (color.ToArgb() & 0xFFFFFF).ToString("X6");
    }

    public static Color ColorFromLightTemperature(double temperature)
    {
        // 0 = warm, 1 = cold.
        double coldFraction = Math.Clamp(temperature, 0, 1);
        // With coldFraction 0.5, red becomes round(255 + (217 - 255) * 0.5) = 236.
        int Interpolate(int warm, int cold) => (int)Math.Round(warm + (cold - warm) * coldFraction);
        return Color.FromArgb(Interpolate(255, 217), Interpolate(180, 235), Interpolate(89, 255));
    }

    public static void ColorToHSV(Color color, out double hue, out double saturation, out double value)
    {
        int max = Math.Max(color.R, Math.Max(color.G, color.B));
        int min = Math.Min(color.R, Math.Min(color.G, color.B));

        // GetHue returns degrees in 0..360, matching the 60-degree sectors in ColorFromHSV.
        hue = color.GetHue();
        // Saturation is 0 for black, avoiding a division by zero.
        saturation = (max == 0) ? 0 : 1d - (1d * min / max);
        value = max / 255d;
    }

    public static Color ColorFromHSV(double hue, double saturation, double value)
    {
        // The modulo folds a hue of exactly 360 back into sector 0.
        int hi = Convert.ToInt32(Math.Floor(hue / 60)) % 6;
        double f = hue / 60 - Math.Floor(hue / 60);

        value *= 255;
        int v = Convert.ToInt32(value);
        int p = Convert.ToInt32(value * (1 - saturation));
        int q = Convert.ToInt32(value * (1 - f * saturation));
        int t = Convert.ToInt32(value * (1 - (1 - f) * saturation));

        return hi switch
        {
            0 => Color.FromArgb(255, v, t, p),
            1 => Color.FromArgb(255, q, v, p),
            2 => Color.FromArgb(255, p, v, t),
            3 => Color.FromArgb(255, p, q, v),
            4 => Color.FromArgb(255, t, p, v),
            _ => Color.FromArgb(255, v, p, q),
        };
    }

    /// <summary>
    /// Splits color and brightness of a color. I.e. if a color of #028A5AFF ist given it would isolate the metrics red, gren, blue and alpha and set the color to the normalized color, plus create a percentage value in the outbrightness which in this example is 54%.
    /// </summary>
    /// <param name="inColor"></param>
    /// <param name="outColor"></param>
    /// <param name="outBrightness"></param>
    public static void SplitColorAndBrightness(this Color inColor, out Color outColor, out double outBrightness)
    {

        ColorToHSV(inColor, out double hue, out double sat, out double val);

        // Rebuilding with value 1 gives the brightest colour of the same hue and saturation; the
        // removed brightness is returned separately as val in 0..1.
        outColor = ColorFromHSV(hue, sat, 1);
        outBrightness = val;
    }

    /// <summary>
    /// Get the default color values for the channel type one is supposed to set. E.g. lamp channels like red are suggested to be in red of blue, etc... Those values are predefined in this method.
    /// </summary>
    /// <param name="dmxChannelType"></param>
    /// <returns></returns>
    public static Color GetDmxColor(DmxChannelType dmxChannelType)
    {
        // WarmWhite and the mixed channels have fixed approximations; any unlisted channel type
        // falls back to a light grey.
        return ColorTranslator.FromHtml(dmxChannelType switch
        {
            DmxChannelType.Red => "#FF0000",
            DmxChannelType.Green => "#00FF00",
            DmxChannelType.Blue => "#0000FF",
            DmxChannelType.Cyan => "#00FFFF",
            DmxChannelType.Magenta => "#FF00FF",
            DmxChannelType.Yellow => "#FFFF00",
            DmxChannelType.White => "#FFFFFF",
            DmxChannelType.ColdWhite => "#FFFFFF",
            DmxChannelType.WarmWhite => "#FFA064",
            DmxChannelType.RedYellow => "#FF7F00",
            DmxChannelType.GreenYellow => "#ADFF2F",
            DmxChannelType.GreenCyan => "#00FFD8",
            DmxChannelType.BlueCyan => "#00FFFF",
            DmxChannelType.BlueMagenta => "#8A2BE2",
            DmxChannelType.RedMagenta => "#FF00FF",
            _ => "#E6E6E6",
        });
    }
}
