/*
 * Shows an element only for a double hold time greater than zero. Zero, negative, null or
 * non-double values collapse it, and converting back is unsupported.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Calvavio.ErcDesigner.UserControls;

internal sealed class PositiveHoldTimeVisibilityConverter : IValueConverter
{
    public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture) =>
        value is double d && d > 0 ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture) =>
        throw new System.NotSupportedException();
}
