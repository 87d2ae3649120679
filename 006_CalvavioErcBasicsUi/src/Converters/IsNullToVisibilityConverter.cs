/*
 * Binding converter that maps null to one visibility and any other value to another. By default a
 * null value is visible, and every other value is collapsed.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Calvavio.ErcBasicsUi.Converters
{
    [ValueConversion(typeof(object), typeof(Visibility))]
    public sealed class IsNullToVisibilityConverter : IValueConverter
    {
        public Visibility IsNullValue { get; set; }
        public Visibility IsNotNullValue { get; set; }

        public IsNullToVisibilityConverter()
        {
            this.IsNullValue = Visibility.Visible;
            this.IsNotNullValue = Visibility.Collapsed;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (value is null) ? this.IsNullValue : this.IsNotNullValue;
        }

        public object? ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // IsNullValue is checked first, so if both properties hold the same visibility, the
            // result is null.
            if (object.Equals(value, this.IsNullValue))
            {
                return null;
            }

            if (object.Equals(value, this.IsNotNullValue))
            {
                // A fresh object serves as a non-null placeholder, because the original bound
                // value is not known here.
                return new object();
            }

            return null;
        }
    }
}
