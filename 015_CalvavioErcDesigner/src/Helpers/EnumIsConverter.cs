using System.Globalization;
using System.Windows.Data;

namespace Calvavio.ErcDesigner.Helpers;

/// <summary>
/// Checks the radio button of an enum choice: true when the bound value is the member named by the
/// ConverterParameter. One-way; the radio button's Checked handler writes the choice.
/// </summary>
public sealed class EnumIsConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is Enum && value.ToString() == parameter as string;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
