using System.Globalization;
using System.Windows.Data;

namespace Selsatro.Launcher.Ui;

/// <summary>
/// True when all values are the same object
/// </summary>
public sealed class SameConverter : IMultiValueConverter
{
    /// <summary>
    /// Convert
    /// </summary>
    public object? Convert(object?[] values, Type targetType, object parameter, CultureInfo culture) =>
        values.Length > 1 && values[0] != null && values.Skip(1).All(v => v == values[0]);

    /// <summary>
    /// Convert
    /// </summary>
    public object?[] ConvertBack(object? value, Type[] targetTypes, object parameter, CultureInfo culture) => [];
}
