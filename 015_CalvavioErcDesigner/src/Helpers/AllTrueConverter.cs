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
            var flag = true;
            foreach (object value in values)
            {
                if (value is bool boolean)
                    flag &= boolean;
                else if (value is int number)
                    flag &= number > 0;
                else
                    flag = false;
                if (!flag)
                    break;
            }
            return flag;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("Cannot convert back");
        }
    }
}
