/*
 * Negates a bound boolean in both directions; any non-boolean value, including null, converts to
 * false rather than passing through.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace SeldeVel.Client.Converters;

public class InverseBooleanConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value is bool flag && !flag;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value is bool flag && !flag;
    }
}
