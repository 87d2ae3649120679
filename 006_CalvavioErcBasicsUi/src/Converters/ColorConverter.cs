/*
 * Extension methods that copy a color between the WPF media type and the System.Drawing type,
 * channel by channel, with alpha included.
 */
using System.Windows;

namespace Calvavio.ErcBasicsUi.Converters
{
    using System.Windows;

    public static class ColorConverter
    {
        public static System.Drawing.Color ToBasicColor(this System.Windows.Media.Color colorValue)
        {
            return System.Drawing.Color.FromArgb(colorValue.A, colorValue.R, colorValue.G, colorValue.B);
        }
        public static System.Windows.Media.Color ToMediaColor(this System.Drawing.Color colorValue)
        {
            // Each of the four byte channels maps one to one, so a round trip through both methods
            // yields the starting ARGB values.
            return new System.Windows.Media.Color { A = colorValue.A, R = colorValue.R, G = colorValue.G, B = colorValue.B };
        }
    }
}
