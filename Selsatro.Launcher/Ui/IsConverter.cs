/*
 * Maps a value to true when its text equals the parameter, ignoring case, so the enum value Home
 * matches "home"; a null value and a null parameter count as equal.
 */
using System.Globalization;
using System.Windows.Data;

namespace Selsatro.Launcher.Ui;

/// <summary>
/// Compares a value with a string parameter (e.g. current route with the tab name)
/// </summary>
public sealed class IsConverter : IValueConverter
{
    /// <summary>
    /// Convert
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        string.Equals(value?.ToString(), parameter?.ToString(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Convert back
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only true writes back. Enum targets get the parameter parsed case-insensitively and
        // other targets get the string; anything else leaves the source untouched.
        if (value is true && parameter is string s)
            return targetType.IsEnum ? Enum.Parse(targetType, s, true) : s;
        return Binding.DoNothing;
    }
}
