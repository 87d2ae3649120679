/*
 * Shows a frozen snapshot of another element's visual tree together with the tooltips of that
 * element's children. Capture records the source's drawing and, for a Panel, the bounds and
 * tooltip of each direct child that has one, then calls InvalidateVisual. OnRender draws the
 * snapshot. OnMouseMove sets ToolTip from whichever recorded rectangle holds the pointer. Clear
 * drops the drawing and the tooltips.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Calvavio.ErcDesigner.UserControls;

public sealed class TimelineEffectSurface : FrameworkElement
{
  private DrawingGroup? _drawing;
  private (Rect Bounds, object ToolTip)[] _toolTips = [];

  internal DrawingGroup? Drawing => _drawing;

  internal void Capture(FrameworkElement source)
  {
    // CaptureVisual returns null when there is no content, so an empty group is used instead.
    // Freezing it when possible makes the snapshot unchangeable.
    var drawing = CaptureVisual(source) ?? new DrawingGroup();
    if (drawing.CanFreeze) drawing.Freeze();
    _drawing = drawing;
    _toolTips = source is Panel panel
      ? panel.Children.OfType<FrameworkElement>()
          .Where(child => child.ToolTip is not null)
          .Select(child => (
            new Rect(
              double.IsNaN(Canvas.GetLeft(child)) ? 0 : Canvas.GetLeft(child),
              double.IsNaN(Canvas.GetTop(child)) ? child.Margin.Top : Canvas.GetTop(child),
              child.ActualWidth,
              child.ActualHeight),
            child.ToolTip!))
          .ToArray()
      : [];
    InvalidateVisual();
  }

  internal void Clear()
  {
    _drawing = null;
    _toolTips = [];
    ToolTip = null;
    InvalidateVisual();
  }

  /// <summary>
  /// Walks the visual tree recursively. Each visual's transform, offset, opacity, snapping
  /// guidelines, clip and own drawing are copied onto a DrawingGroup, and the captured children are
  /// nested inside it.
  /// </summary>
  private static DrawingGroup? CaptureVisual(Visual visual)
  {
    var captured = new DrawingGroup();
    var offset = VisualTreeHelper.GetOffset(visual);
    if (VisualTreeHelper.GetTransform(visual) is { } transform)
    {
      // The visual's own transform comes first and its offset translation second, the same order
      // in which they were added.
      var transforms = new TransformGroup();
      transforms.Children.Add(transform.CloneCurrentValue());
      transforms.Children.Add(new TranslateTransform(offset.X, offset.Y));
      captured.Transform = transforms;
    }
    else if (offset.X != 0 || offset.Y != 0)
    {
      captured.Transform = new TranslateTransform(offset.X, offset.Y);
    }

    captured.Opacity = VisualTreeHelper.GetOpacity(visual);
    var xGuidelines = VisualTreeHelper.GetXSnappingGuidelines(visual);
    var yGuidelines = VisualTreeHelper.GetYSnappingGuidelines(visual);
    if (xGuidelines?.Count > 0 || yGuidelines?.Count > 0)
    {
      captured.GuidelineSet = new GuidelineSet(xGuidelines?.ToArray() ?? [], yGuidelines?.ToArray() ?? []);
    }

    if (VisualTreeHelper.GetClip(visual) is { } clip)
    {
      captured.ClipGeometry = clip.CloneCurrentValue();
    }

    if (VisualTreeHelper.GetDrawing(visual) is { } drawing)
    {
      captured.Children.Add(drawing.CanFreeze
        ? (Drawing)drawing.GetCurrentValueAsFrozen()
        : drawing.CloneCurrentValue());
    }

    for (var i = 0; i < VisualTreeHelper.GetChildrenCount(visual); i++)
    {
      var child = CaptureVisual((Visual)VisualTreeHelper.GetChild(visual, i));
      if (child is not null) captured.Children.Add(child);
    }

    // A branch with no drawings anywhere below it returns null, so the parent does not add it.
    return captured.Children.Count == 0 ? null : captured;
  }

  protected override void OnRender(DrawingContext drawingContext)
  {
    // Filling the whole RenderSize with a transparent rectangle makes empty areas hit-testable, so
    // mouse moves and tooltips still work there.
    drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
    if (_drawing is not null) drawingContext.DrawDrawing(_drawing);
  }

  protected override void OnMouseMove(MouseEventArgs e)
  {
    base.OnMouseMove(e);
    var point = e.GetPosition(this);
    // The last matching rectangle wins, which is the later child. When no rectangle matches, the
    // default tuple gives null and the tooltip is cleared.
    ToolTip = _toolTips.LastOrDefault(item => item.Bounds.Contains(point)).ToolTip;
  }

  protected override void OnMouseLeave(MouseEventArgs e)
  {
    base.OnMouseLeave(e);
    ToolTip = null;
  }
}
