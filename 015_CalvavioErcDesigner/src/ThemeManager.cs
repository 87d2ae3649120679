/*
 * Switches the app between light and dark colour themes by loading a Telerik Green palette preset
 * and setting the two time bar colours. It then raises ThemeChanged so listeners can repaint.
 */
using System;
using Telerik.Windows.Controls;
using System.Windows.Media;
using Calvavio.ErcDesigner.Types;

namespace Calvavio.ErcDesigner
{
    public static class ThemeManager
    {
        public static Color TimeBarBlockColor { get; set; }
        public static Color TimeBarLineColor { get; set; }

        internal static event EventHandler ThemeChanged;

        public static void SetTheme(ThemeType theme)
        {
            // Any value other than Light gets the dark settings.
            if (theme == ThemeType.Light)
            {
                GreenPalette.LoadPreset(GreenPalette.ColorVariation.Light);
                TimeBarLineColor = Color.FromRgb(173, 147, 0);
                TimeBarBlockColor = Color.FromRgb(173, 198, 109);
            }
            else
            {
                GreenPalette.LoadPreset(GreenPalette.ColorVariation.Dark);
                GreenPalette.Palette.AlternativeColor = Color.FromRgb(36, 36, 36);

                TimeBarLineColor = Color.FromRgb(255, 212, 0);
                TimeBarBlockColor = Color.FromRgb(59, 81, 0);
            }

            // Raised only after both colours are set, so handlers read the new values; the sender
            // is null because the class is static.
            ThemeChanged?.Invoke(null, EventArgs.Empty);

        }

    }
}
