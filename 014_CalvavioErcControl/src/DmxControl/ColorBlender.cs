/*
 * Mixes RGB colors linearly, either between two colors or from an original color toward fixed
 * cool-white and warm-white tints.
 */
using System;
using System.Drawing;
using System.Linq;

namespace Calvavio.ErcControl.DmxControl
{
	internal static class ColorBlender
	{
		public static Color Blend(this Color color, Color backColor, double amount)
		{
			// Amount 0 keeps color and 1 gives backColor; R 200 over 100 at 0.25 gives 175.
			byte r = (byte)((color.R * (1 - amount)) + backColor.R * amount);
			byte g = (byte)((color.G * (1 - amount)) + backColor.G * amount);
			byte b = (byte)((color.B * (1 - amount)) + backColor.B * amount);
			return Color.FromArgb(r, g, b);
		}

		public static Color BlendRgbCct(System.Drawing.Color originalColor, double cwAmount, double wwAmount)
		{
			Color cwColor = ColorTranslator.FromHtml("#DAEAEF"); // CW bleibt weiß
			Color wwColor = ColorTranslator.FromHtml("#FFF5E1"); // WW wird rötlich

			// Amounts clampen:
			cwAmount = Math.Min(1.0, Math.Max(0.0, cwAmount));
			wwAmount = Math.Min(1.0, Math.Max(0.0, wwAmount));

			// The original color keeps whatever share cw and ww leave, so 0.7 and 0.5 leave
			// nothing.
			double remainAmount = 1.0 - cwAmount - wwAmount;
			remainAmount = Math.Max(0, remainAmount);

			// When cw and ww sum past 1 the total can exceed 255, so it is capped.
			byte finalR = (byte)Math.Min(255.0, (originalColor.R * remainAmount) + (cwColor.R * cwAmount) + (wwColor.R * wwAmount));
			byte finalG = (byte)Math.Min(255.0, (originalColor.G * remainAmount) + (cwColor.G * cwAmount) + (wwColor.G * wwAmount));
			byte finalB = (byte)Math.Min(255.0, (originalColor.B * remainAmount) + (cwColor.B * cwAmount) + (wwColor.B * wwAmount));

			return System.Drawing.Color.FromArgb(finalR, finalG, finalB);
		}
	}
		
}
