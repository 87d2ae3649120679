/*
 * Turns a task's presentation type and the current theme into a frozen brush for flow cards. The
 * type picks an application brush resource. Its colour is then blended toward black in dark
 * themes, or toward white in the light theme.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.Types;

namespace Calvavio.ErcDesigner.UserControls;

/// <summary>
/// Derives a flow-card tone from the task presentation brush, tinted toward
/// black or white depending on the theme.
/// </summary>
internal sealed class LogicFlowBrushConverter : IMultiValueConverter
{
    public object Convert(object[] values, System.Type targetType, object parameter, CultureInfo culture)
    {
        // values[0] must be a PresentationType, and any other value, including null, yields no
        // key.
        string? resourceKey = values[0] switch
        {
            PresentationType.Action    => "TaskActionBrush",
            PresentationType.Puzzle    => "TaskPuzzleBrush",
            PresentationType.Experience => "TaskExperienceBrush",
            PresentationType.Operation => "TaskOperationBrush",
            PresentationType.System    => "TaskSystemBrush",
            PresentationType.Lock      => "TaskLockBrush",
            PresentationType.Switch    => "TaskSwitchBrush",
            _                          => null
        };

        // If the key is missing or the resource is not a SolidColorBrush, UnsetValue is returned
        // so the binding uses its fallback.
        if (resourceKey is null ||
            Application.Current?.TryFindResource(resourceKey) is not SolidColorBrush source)
        {
            return DependencyProperty.UnsetValue;
        }

        // Any theme other than Light counts as dark, while a missing or non-ThemeType second value
        // counts as light.
        bool darkTheme = values[1] is ThemeType theme && theme != ThemeType.Light;
        var targetColor = darkTheme ? Colors.Black : Colors.White;
        var amount = darkTheme ? 0.37 : 0.32;

        // Moves a channel by a fraction toward the target. For example, 200 toward white at 0.32
        // is 200 + 55 × 0.32 = 217.6, which rounds to 218. Toward black at 0.37 it becomes 200 −
        // 74 = 126.
        byte Tint(byte channel, byte target) =>
            (byte)System.Math.Round(channel + ((target - channel) * amount));

        var brush = new SolidColorBrush(Color.FromRgb(
            Tint(source.Color.R, targetColor.R),
            Tint(source.Color.G, targetColor.G),
            Tint(source.Color.B, targetColor.B)));
        // Freezing makes the brush unmodifiable and usable from any thread.
        brush.Freeze();
        return brush;
    }

    public object[] ConvertBack(object value, System.Type[] targetTypes, object parameter, CultureInfo culture) =>
        throw new System.NotSupportedException();
}
