/*
 * Shows a target only when every bound value is a true boolean, and collapses it otherwise,
 * including when no values are bound. Converting back is not supported.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace SeldeVel.Client.Converters;

public class BooleanMultiAndToVisibilityConverter : IMultiValueConverter
{
    public object? Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // A null, unset or non-boolean entry counts as false.
        if (values.Length == 0 || !values.All(value => value is bool flag && flag))
        {
            return Visibility.Collapsed;
        }

        return Visibility.Visible;
    }

    public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
