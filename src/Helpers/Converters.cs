/*
 * WPF value converters between bool and Visibility. The first shows an element only for a true
 * value. The second inverts the bool, returning a Visibility or a bool depending on the binding's
 * target type.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace RenbeNia.Helpers;

public class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is true ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is Visibility v && v == Visibility.Visible;
    }
}

public class InverseBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null or any non-bool value leaves b false, so the result is Collapsed or false.
        var b = value is bool v && !v;
        if (targetType == typeof(Visibility)) return b ? Visibility.Visible : Visibility.Collapsed;
        return b;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is Visibility v) return v != Visibility.Visible;
        return value is bool b && !b;
    }
}
