/*
 * Maps a bool to Visible or Collapsed for WPF bindings and back again, with a case-insensitive
 * "Invert" parameter flipping the result in both directions.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace PCHealthAI.App.Converters;

/// <summary>
/// Converts a boolean (or inverted boolean) to <see cref="Visibility"/>.
/// Supports <c>Parameter="Invert"</c> to flip the meaning.
/// </summary>
public sealed class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null or non-bool values count as false, so they collapse unless inverted.
        var flag = value is bool b && b;
        if (parameter is string s && s.Equals("Invert", StringComparison.OrdinalIgnoreCase))
            flag = !flag;

        return flag ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Hidden and Collapsed both map back to false, so Hidden cannot be restored after a round
        // trip.
        var flag = value is Visibility v && v == Visibility.Visible;
        if (parameter is string s && s.Equals("Invert", StringComparison.OrdinalIgnoreCase))
            flag = !flag;

        return flag;
    }
}
