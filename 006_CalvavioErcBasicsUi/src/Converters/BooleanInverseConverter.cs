/*
 * Two-way WPF binding converter that negates a boolean, keeping null as null when the target is
 * bool?. Both directions apply the same negation, so converting back undoes the forward step.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Calvavio.ErcBasicsUi.Converters
{
    [ValueConversion(typeof(bool), typeof(bool))]
    public class BooleanInverseConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only bool, bool? and object targets are accepted; any other target type throws
            // before the value is examined.
            if (targetType != typeof(bool) && targetType != typeof(object) && targetType != typeof(bool?))
                throw new InvalidOperationException("The target must be a boolean or nullable boolean");

            // A null value passes through as null only when the target is bool?. Otherwise the
            // boolean is negated, for example true becomes false.
            return value is bool? || (value == null && targetType == typeof(bool?)) ? ((bool?)value).HasValue ? !((bool?)value).Value : null : !(bool)value;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (targetType != typeof(bool) && targetType != typeof(object) && targetType != typeof(bool?))
                throw new InvalidOperationException("The target must be a boolean or nullable boolean");

            // The same negation is its own inverse, so a value converted forward and then back
            // returns unchanged.
            return value is bool? || (value == null && targetType == typeof(bool?)) ? ((bool?)value).HasValue ? !((bool?)value).Value : null : !(bool)value;
        }
    }
}
