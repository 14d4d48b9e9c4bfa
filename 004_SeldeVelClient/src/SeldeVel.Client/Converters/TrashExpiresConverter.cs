/*
 * Turns a trash deletion timestamp into localized text saying how soon the item expires, counting
 * 30 days from deletion.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using SeldeVel.Client.Localization;

namespace SeldeVel.Client.Converters;

public class TrashExpiresConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not DateTime deletedAt)
        {
            return string.Empty;
        }

        // Elapsed days are truncated: deleted 28.6 days ago gives 30 - 28 = 2 days left, and 29.6
        // days ago gives 1, which reads as tomorrow.
        var remaining = 30 - (int)(DateTime.UtcNow - deletedAt).TotalDays;
        if (remaining <= 0)
        {
            return Loc.T("settings.trashExpiresToday");
        }

        return remaining == 1
            ? Loc.T("settings.trashExpiresTomorrow")
            : Loc.T("settings.trashExpiresDays", remaining);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
