using System.Windows;
using System.Windows.Controls.Primitives;

namespace SeldeVel.Client;

/// <summary>
/// Shared Popup placement for UI-language dropdowns. The default Popup opens
/// above its target when the target's vertical centre is in the lower half of
/// the visible window; option lists are below the selected value, so opt in
/// and open beneath the full header.
/// </summary>
public static class DropDownAlign
{
    public static readonly DependencyProperty BelowTargetProperty =
        DependencyProperty.RegisterAttached(
            "BelowTarget", typeof(bool), typeof(DropDownAlign),
            new PropertyMetadata(false, OnBelowTargetChanged));

    public static void SetBelowTarget(DependencyObject element, bool value) =>
        element.SetValue(BelowTargetProperty, value);

    public static bool GetBelowTarget(DependencyObject element) =>
        (bool)element.GetValue(BelowTargetProperty);

    private static void OnBelowTargetChanged(
        DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // This only reacts when a Popup's value is set to true. Setting it back to false leaves
        // Placement and the callback as they are.
        if (d is not Popup popup || e.NewValue is not true)
            return;

        popup.Placement = PlacementMode.Custom;
        popup.CustomPopupPlacementCallback = PlaceBelow;
    }

    /// <summary>
    /// This offers a single candidate at the target's left edge, one target height down. For
    /// example, a 32-pixel-tall header puts the popup's top at y = 32. The offset argument is
    /// ignored.
    /// </summary>
    private static CustomPopupPlacement[] PlaceBelow(
        Size popupSize, Size targetSize, Point offset) =>
        [new CustomPopupPlacement(new Point(0, targetSize.Height),
            PopupPrimaryAxis.Horizontal)];
}
