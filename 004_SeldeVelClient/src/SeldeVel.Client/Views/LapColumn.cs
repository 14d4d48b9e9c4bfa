/*
 * Declares an attached string property, Group, that XAML can set on any element, such as a lap
 * grid column.
 */
using System.Windows;

namespace SeldeVel.Client.Views;

/// <summary>
/// Attached <see cref="GroupProperty"/> values for lap grid columns.
/// </summary>
public static class LapColumn
{
    /// <summary>
    /// Defaults to null, so GetGroup returns null for elements where Group was never set.
    /// </summary>
    public static readonly DependencyProperty GroupProperty =
        DependencyProperty.RegisterAttached(
            "Group",
            typeof(string),
            typeof(LapColumn),
            new PropertyMetadata(null));

    public static void SetGroup(DependencyObject element, string? value) =>
        element.SetValue(GroupProperty, value);

    public static string? GetGroup(DependencyObject element) =>
        (string?)element.GetValue(GroupProperty);
}
