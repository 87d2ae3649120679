/*
 * Builds the brush that paints an output pulse lane on the time bar. CreateBrush first checks that
 * both phase widths and the height are usable. When ShouldSummarize finds a phase too narrow to
 * see, it returns a flat blended colour. Otherwise it draws one high-then-low cycle and tiles it
 * horizontally, so the wave repeats across the lane.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using Calvavio.ErcBasics.Dtos;

namespace Calvavio.ErcDesigner.Helpers;

/// <summary>Bounds and renders profile-defined output pulse timing.</summary>
internal static class OutputPulseDrawing
{
    /// <summary>
    /// True when either phase is narrower than two device pixels, in which case the
    /// pulse is drawn as a single blended color instead of an explicit wave.
    /// </summary>
    internal static bool ShouldSummarize(double highPixels, double lowPixels, double dpiScale = 1d) =>
        double.IsFinite(highPixels)
        && double.IsFinite(lowPixels)
        && highPixels > 0 && lowPixels > 0
        && Math.Min(highPixels, lowPixels) * dpiScale < 2d;

    internal static Brush CreateBrush(
        double highPixels,
        double lowPixels,
        double height,
        double dpiScale = 1d)
    {
        // Plain lane colour, returned unchanged for non-positive or non-finite inputs so the lane
        // still paints without a wave.
        var laneBrush = new SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.AlternativeColor);
        if (!double.IsFinite(highPixels) || !double.IsFinite(lowPixels)
            || highPixels <= 0 || lowPixels <= 0 || height <= 0)
        {
            return laneBrush;
        }
        // Two finite widths can still sum to infinity when both are near double.MaxValue, which
        // the next check catches.
        var cycle = highPixels + lowPixels;
        if (!double.IsFinite(cycle))
        {
            return laneBrush;
        }

        // For example, high 10 and low 1 pixel at scale 1 gives a 1-pixel low phase, which is
        // under 2, so the blend is used.
        if (ShouldSummarize(highPixels, lowPixels, dpiScale))
        {
            // Blend the pulse into a single flat, frozen color.
            var timeBar = ThemeManager.TimeBarLineColor;
            var line = Telerik.Windows.Controls.GreenPalette.Palette.AlternativeColor;
            // Weights each channel 70 percent palette colour and 30 percent time bar line colour;
            // the weighted sum stays within 0 to 255, so the byte casts don't wrap.
            var blended = Color.FromRgb(
                (byte)(line.R * 0.7 + timeBar.R * 0.3),
                (byte)(line.G * 0.7 + timeBar.G * 0.3),
                (byte)(line.B * 0.7 + timeBar.B * 0.3));
            var brush = new SolidColorBrush(blended);
            brush.Freeze();
            return brush;
        }

        var group = new DrawingGroup();
        using (var context = group.Open())
        {
            // The background spans exactly one cycle, matching the tile viewport below so adjacent
            // tiles line up.
            context.DrawRectangle(laneBrush, null, new Rect(0, 0, cycle, height));
            var wavePen = new Pen(new SolidColorBrush(ThemeManager.TimeBarLineColor), 1);
            // A one-pixel pen is centred on its line; offset by half a pixel to keep it sharp.
            var top = 0.5;
            var bottom = height - 0.5;
            // These four lines draw the rising edge at the left, the high segment along the top to
            // highPixels, the falling edge, then the low segment along the bottom to the end of
            // the cycle.
            context.DrawLine(wavePen, new Point(top, bottom), new Point(top, top));
            context.DrawLine(wavePen, new Point(0, top), new Point(highPixels, top));
            context.DrawLine(wavePen, new Point(highPixels, top), new Point(highPixels, bottom));
            context.DrawLine(wavePen, new Point(highPixels, bottom), new Point(cycle, bottom));

            foreach (var (glyph, left, width) in new[]
            {
                ("1", 0d, highPixels),
                ("0", highPixels, cycle - highPixels),
            })
            {
                // The '1' and '0' labels are drawn only when their phase is at least 14 pixels
                // wide and the lane at least 12 tall, so small phases stay unlabelled.
                if (width < 14 || height < 12)
                {
                    continue;
                }
                var text = new FormattedText(
                    glyph,
                    CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"),
                    12,
                    new SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.MarkerColor),
                    1d);
                // Text sits 3 pixels inside its phase and is centred vertically, clamped to the
                // top when it is taller than the lane.
                context.DrawText(text, new Point(left + 3, Math.Max(0, (height - text.Height) / 2)));
            }
        }
        // Freezing makes the drawing and brush read-only, which WPF requires before they can be
        // used from another thread.
        group.Freeze();
        // Viewport and viewbox are both one cycle in absolute pixels with no stretching, so each
        // tile is drawn at true size from the left edge; with high 30 and low 20, tiles repeat
        // every 50 pixels.
        var drawing = new DrawingBrush(group)
        {
            TileMode = TileMode.Tile,
            Stretch = Stretch.None,
            ViewportUnits = BrushMappingMode.Absolute,
            Viewport = new Rect(0, 0, cycle, height),
            ViewboxUnits = BrushMappingMode.Absolute,
            Viewbox = new Rect(0, 0, cycle, height),
            AlignmentX = AlignmentX.Left,
            AlignmentY = AlignmentY.Top,
        };
        drawing.Freeze();
        return drawing;
    }
}
