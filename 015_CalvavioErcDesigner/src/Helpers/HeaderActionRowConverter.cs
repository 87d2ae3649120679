/*
 * Hides the header action row when the day value in values[0] is narrower than a required width,
 * and shows it otherwise. Missing, wrongly typed or non-positive inputs, or a non-RoomModel in
 * values[3], fall back to Visible.
 */
using Calvavio.ErcDesigner.DataModels;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Calvavio.ErcDesigner.Helpers
{
    public sealed class HeaderActionRowConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length < 5 ||
                values[3] is not RoomModel ||
                values[4] is not double roomPlayerColumnWidth ||
                values[0] is not double day ||
                values[1] is not double time ||
                values[2] is not double duration ||
                day <= 0 ||
                time <= 0 ||
                duration <= 0)
                return Visibility.Visible;

            const double minimumTransportButtonSpace = 122;
            const double margin = 8;
            // For example, with time 100, column width 150 and duration 80, the required width is
            // 122+100+150+80+8 = 460. A day value of 450 gives Hidden, and 460 gives Visible.
            var requiredWidth = minimumTransportButtonSpace + time + roomPlayerColumnWidth + duration + margin;
            return day < requiredWidth ? Visibility.Hidden : Visibility.Visible;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // The binding is one-way only.
            throw new NotSupportedException();
        }
    }
}
