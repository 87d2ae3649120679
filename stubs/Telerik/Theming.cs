// Stands in for Telerik UI for WPF: theme attached property, palette colours, theme dictionary and ChildrenOfType.
using System.Windows;
using System.Windows.Media;

namespace Telerik.Windows.Controls
{
    /// <summary>Theme name attached to elements; no theme is applied.</summary>
    public static class StyleManager
    {
        public static readonly DependencyProperty ThemeProperty = DependencyProperty.RegisterAttached(
            "Theme", typeof(object), typeof(StyleManager), new PropertyMetadata(null));

        public static object GetTheme(DependencyObject element) => element.GetValue(ThemeProperty);
        public static void SetTheme(DependencyObject element, object value) => element.SetValue(ThemeProperty, value);
    }

    /// <summary>The colours the Designer draws with, in a light and a dark set.</summary>
    public class GreenPalette
    {
        public enum ColorVariation { Light, Dark }

        public static GreenPalette Palette { get; } = new GreenPalette();

        public Color AlternativeColor { get; set; }
        public Color MarkerColor { get; set; }
        public Color AccentLowColor { get; set; }

        static GreenPalette() => LoadPreset(ColorVariation.Light);

        public static void LoadPreset(ColorVariation variation)
        {
            bool dark = variation == ColorVariation.Dark;
            Palette.AlternativeColor = dark ? Color.FromRgb(0x2B, 0x2B, 0x2B) : Color.FromRgb(0xF2, 0xF2, 0xF2);
            Palette.MarkerColor = dark ? Colors.White : Colors.Black;
            Palette.AccentLowColor = dark ? Color.FromRgb(0x55, 0x55, 0x55) : Color.FromRgb(0xCC, 0xCC, 0xCC);
        }
    }

    /// <summary>Theme dictionary placed in resources; holds nothing.</summary>
    public class Office_Black_ThemeResourceDictionary : ResourceDictionary { }

    public static class ChildrenOfTypeExtensions
    {
        /// <summary>All visual descendants of the given type, depth first.</summary>
        public static IEnumerable<T> ChildrenOfType<T>(this DependencyObject element) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                var child = VisualTreeHelper.GetChild(element, i);
                if (child is T match)
                    yield return match;
                foreach (var inner in child.ChildrenOfType<T>())
                    yield return inner;
            }
        }
    }
}
