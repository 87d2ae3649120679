/*
 * Stand-in for the Hue client library's colour converters (HueApi.ColorConverters): an RGB colour
 * with 0..1 components, and the conversions between it and the bridge's CIE xy colour. The
 * conversion uses the sRGB primaries with the sRGB gamma curve (D65 white); the model id names the
 * lamp but all lamps are treated alike.
 */
using HueApi.Models;

namespace HueApi.ColorConverters
{
  /// <summary>RGB colour with components from 0.0 to 1.0.</summary>
  public struct RGBColor
  {
    public double R { get; set; }
    public double G { get; set; }
    public double B { get; set; }

    /// <summary>Takes components from 0 to 255.</summary>
    public RGBColor(int red, int green, int blue)
    {
      R = red / 255.0;
      G = green / 255.0;
      B = blue / 255.0;
    }

    internal RGBColor(double red, double green, double blue)
    {
      R = red;
      G = green;
      B = blue;
    }

    /// <summary>
    /// The xy colour of this colour; black gives the white point. An instance method, so that it is
    /// chosen over other ToColor extension methods in the caller's scope.
    /// </summary>
    public HueApi.Models.Color ToColor()
    {
      double r = Linear(R), g = Linear(G), b = Linear(B);
      double x = 0.4124 * r + 0.3576 * g + 0.1805 * b;
      double y = 0.2126 * r + 0.7152 * g + 0.0722 * b;
      double z = 0.0193 * r + 0.1192 * g + 0.9505 * b;
      double sum = x + y + z;
      return new HueApi.Models.Color
      {
        Xy = sum <= 0
          ? new XyPosition { X = 0.3127, Y = 0.3290 }
          : new XyPosition { X = Math.Round(x / sum, 4), Y = Math.Round(y / sum, 4) },
      };
    }

    private static double Linear(double value) =>
      value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
  }
}

namespace HueApi.ColorConverters.Original.Extensions
{
  public static class RGBColorExtensions
  {
    /// <summary>The light's xy colour at full brightness; white when it has no colour.</summary>
    public static RGBColor ToRGBColor(this Light light, string modelId)
    {
      var xy = light.Color?.Xy;
      if (xy == null || xy.Y <= 0)
      {
        return new RGBColor(1.0, 1.0, 1.0);
      }
      double y = 1.0;
      double x = y / xy.Y * xy.X;
      double z = y / xy.Y * (1 - xy.X - xy.Y);
      double r = 3.2406 * x - 1.5372 * y - 0.4986 * z;
      double g = -0.9689 * x + 1.8758 * y + 0.0415 * z;
      double b = 0.0557 * x - 0.2040 * y + 1.0570 * z;
      r = Math.Max(0, r);
      g = Math.Max(0, g);
      b = Math.Max(0, b);
      double max = Math.Max(r, Math.Max(g, b));
      if (max <= 0)
      {
        return new RGBColor(0.0, 0.0, 0.0);
      }
      return new RGBColor(Gamma(r / max), Gamma(g / max), Gamma(b / max));
    }

    private static double Gamma(double value) =>
      Math.Clamp(value <= 0.0031308 ? 12.92 * value : 1.055 * Math.Pow(value, 1 / 2.4) - 0.055, 0, 1);

  }
}
