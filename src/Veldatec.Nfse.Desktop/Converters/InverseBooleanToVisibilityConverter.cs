/*
 * Turns a boolean into the opposite visibility for WPF bindings: true hides the element and
 * anything else shows it.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Veldatec.Nfse.Desktop.Converters;

public sealed class InverseBooleanToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only a real bool true gives Collapsed, so false, null or any non-bool value all give
        // Visible.
        return value is bool flag && flag ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only Collapsed maps back to true, so both Hidden and Visible give false.
        return value is Visibility visibility && visibility == Visibility.Collapsed;
    }
}
