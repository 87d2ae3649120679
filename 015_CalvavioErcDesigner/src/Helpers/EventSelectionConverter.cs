/*
 * Passes values through unchanged to the target, but ConvertBack turns a null from the control
 * into Binding.DoNothing, so the source keeps its value.
 */
using System.Globalization;
using System.Windows.Data;

namespace Calvavio.ErcDesigner.Helpers;

public sealed class EventSelectionConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value ?? Binding.DoNothing;
    }
}
