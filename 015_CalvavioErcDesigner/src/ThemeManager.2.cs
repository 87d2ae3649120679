/*
 * Switches the Telerik Green palette between its light and dark presets, sets matching time bar
 * colors, and then notifies ThemeChanged subscribers so they can read TimeBarBlockColor and
 * TimeBarLineColor again.
 */
using System;
using System.Windows.Media;
using Calvavio.ErcDesigner.Types;
using Telerik.Windows.Controls;

namespace Calvavio.ErcDesigner
{
    public static class ThemeManager
    {
        public static Color TimeBarBlockColor { get; set; }
        public static Color TimeBarLineColor { get; set; }

        internal static event EventHandler ThemeChanged;

        public static void SetTheme(ThemeType theme)
        {
            // Any value other than Light takes the dark branch.
            if (theme == ThemeType.Light)
            {
                GreenPalette.LoadPreset(GreenPalette.ColorVariation.Light);
                TimeBarLineColor = Color.FromRgb(0xAD, 0x93, 0x00);
                TimeBarBlockColor = Color.FromRgb(0xAD, 0xC6, 0x6D);
            }
            else
            {
                GreenPalette.LoadPreset(GreenPalette.ColorVariation.Dark);
                GreenPalette.Palette.AlternativeColor = Color.FromRgb(0x24, 0x24, 0x24);
                TimeBarLineColor = Color.FromRgb(0xFF, 0xD4, 0x00);
                TimeBarBlockColor = Color.FromRgb(0x3B, 0x51, 0x00);
            }

            // The sender is null because the class is static; the event fires only after all
            // colors are set.
            ThemeChanged?.Invoke(null, EventArgs.Empty);
        }
    }
}
