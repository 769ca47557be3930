using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace RenbeNia.Helpers;

/// <summary>
/// Collapses a bound element (by default) or shows it (with parameter="inverse") based on
/// null-ness alone, without converting the value itself. Used by the news ribbon card's
/// optional item image (a null Source leaves an Image collapsed entirely, so its reserved
/// layout space disappears rather than showing a broken-image placeholder).
/// </summary>
public sealed class NullToVisibilityConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var isNull = value is null;
        // Any parameter other than "inverse", in any case, keeps the default of non-null to
        // Visible.
        var inverse = parameter is string s && s.Equals("inverse", StringComparison.OrdinalIgnoreCase);
        return (inverse ? isNull : !isNull) ? Visibility.Visible : Visibility.Collapsed;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
