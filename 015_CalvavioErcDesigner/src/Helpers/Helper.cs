using System;
using System.Globalization;
using System.Windows.Media;

namespace Calvavio.ErcDesigner.Helpers
{
    internal static class Helper
    {
        /// <summary>
        /// Return "N/A" if the string is readonly; if it is null, empty or "N/A" return the default text.
        /// </summary>
        /// <param name="str">String to be checked.</param>
        /// <param name="readOnly">Whether the value is readonly.</param>
        /// <param name="defaultText">Text to be returned if the string <paramref name="str"/> is empty, null or "N/A".</param>
        /// <returns>"N/A" if readonly, <paramref name="defaultText"/> if the text is null, empty or "N/A" - otherwise the <paramref name="str"/> text.</returns>
        public static string SwitchNotApplicable(this string str, bool readOnly, string defaultText = "")
        {
            if (readOnly)
                return "N/A";

            return (str == "N/A" || string.IsNullOrEmpty(str)) ? defaultText : str;
        }

        public static string TimeSpanToString(TimeSpan ts)
        {
            return ts.ToString(@"mm\:ss\.f");
        }

        /// <summary>
        /// Parses a TimeSpan from a string using the invariant culture.
        /// </summary>
        public static TimeSpan StringToTimeSpan(string s)
        {
            return TimeSpan.Parse(s, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Convert a color without an alpha to text of 0xRRGGBB format.
        /// </summary>
        /// <param name="color">Color value.</param>
        /// <returns>Text representation.</returns>
        public static string ToHexNoAlpha(this Color color)
        {
            var colorValue = color.R * 65536 +
                             color.G * 256 +
                             color.B;
            return $"0x{colorValue:X6}";
        }
    }
}
