using System.Globalization;
using System.Windows.Data;
using Calvavio.ErcBasicsUi.Helpers;

namespace Calvavio.ErcDesigner.Helpers;

/// <summary>
/// Shows an enum value by its localized name (the ErcLanguage key "enum_{Type}_{Value}").
/// </summary>
public sealed class EnumToNameConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is Enum enumValue ? NameHelper.GetEnumName(enumValue) : value?.ToString();
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
