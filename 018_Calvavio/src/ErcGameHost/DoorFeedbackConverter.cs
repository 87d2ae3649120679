/*
 * Turns door feedback text into true, false or null for a WPF binding.
 */
using System.Globalization;
using System.Windows.Data;

namespace Calvavio.ErcGameHost;

/// <summary>
/// Normalizes either the legacy Boolean door value or the new numeric status provider into a
/// Boolean door-state (true = open). Any positive or negative number counts as open and zero
/// counts as closed; empty, malformed, and unsupported values yield null.
/// </summary>
public sealed class DoorFeedbackConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        string? text = value as string;
        // Tried first, so true/false text never reaches the number parse; non-string values give
        // null text and end in null.
        if (bool.TryParse(text, out bool flag))
        {
            return flag;
        }

        // Invariant culture fixes the decimal point; "NaN", or "1e400" which overflows to
        // infinity, parse but give null.
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)
            && double.IsFinite(number)
            ? number != 0
            : null;
    }

    /// <summary>
    /// Conversion is one-way; writing back throws.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
