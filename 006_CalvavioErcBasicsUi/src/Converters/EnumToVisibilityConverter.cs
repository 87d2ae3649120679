/*
 * Binding converter that shows an element only when a bound enum value equals the enum member
 * named in the converter parameter. Both visibilities can be set, and the conversion only runs
 * forward.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Calvavio.ErcBasicsUi.Converters
{
    [ValueConversion(typeof(bool), typeof(Visibility))]
    public sealed class EnumToVisibilityConverter : IValueConverter
    {
        public Visibility TrueValue { get; set; }
        public Visibility FalseValue { get; set; }

        /// <summary>
        /// The defaults show the element on a match and collapse it on a mismatch, so no layout
        /// space is kept.
        /// </summary>
        public EnumToVisibilityConverter()
        {
            this.TrueValue = Visibility.Visible;
            this.FalseValue = Visibility.Collapsed;
        }

        public object Convert(object value, Type targetType, object parameter,
            CultureInfo culture)
        {
            // A null value is treated as a mismatch rather than an error.
            if (value == null)
            {
                return this.FalseValue;
            }

            // Without a string parameter there is no member to compare against, so the binding
            // receives UnsetValue.
            string? parameterString = parameter as string;
            if (parameterString == null)
            {
                return DependencyProperty.UnsetValue;
            }

            if (Enum.IsDefined(value.GetType(), value) == false)
            {
                return DependencyProperty.UnsetValue;
            }

            // The parameter is parsed against the runtime enum type of the value. For example, a
            // value of Edit with the parameter "Edit" yields TrueValue.
            object? parameterValue = Enum.Parse(value.GetType(), parameterString);

            return parameterValue.Equals(value) ? this.TrueValue : this.FalseValue;
        }

        public object? ConvertBack(object value, Type targetType, object parameter,
            CultureInfo culture)
        {
            // Visibility cannot be mapped back to an enum member, so null is always returned.
            return null;
        }
    }
}
