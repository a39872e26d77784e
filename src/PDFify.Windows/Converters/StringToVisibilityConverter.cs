/*
 * Shows a bound element only when its value is a string with at least one non-whitespace
 * character; null, non-string and blank values collapse it, and binding back throws because the
 * conversion is one-way.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace PDFify.Windows.Converters;

public sealed class StringToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return string.IsNullOrWhiteSpace(value as string) ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
