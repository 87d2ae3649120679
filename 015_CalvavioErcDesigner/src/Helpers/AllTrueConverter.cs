/*
 * Combines multi-binding values into one bool that is true only when every value is true or a
 * positive int. Any other value, including null, makes the result false, and an empty array yields
 * true. Conversion back is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Calvavio.ErcDesigner.Helpers
{
    [ValueConversion(typeof(bool[]), typeof(bool))]
    public class AllTrueConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var allTrue = true;
            foreach (object value in values)
            {
                if (value is bool boolean)
                    allTrue &= boolean;
                else if (value is int number)
                    allTrue &= number > 0;
                else
                    allTrue = false;
                if (!allTrue)
                    break;
            }
            return allTrue;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("Cannot convert back");
        }
    }
}
