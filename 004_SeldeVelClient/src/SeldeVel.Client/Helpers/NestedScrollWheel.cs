/*
 * Passes mouse-wheel scrolling from an inner ScrollViewer to its ancestors once the inner one can
 * move no further. Register adds a single class handler for PreviewMouseWheel on every
 * ScrollViewer. The handler leaves the event alone when a nested viewer lies between the source
 * and this viewer, or when this viewer can still scroll in the wheel's direction. Otherwise it
 * consumes the event and raises a new bubbling MouseWheel on the visual parent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SeldeVel.Client.Helpers
{
    /// <summary>
    /// Wheel scroll: the inner list scrolls first and forwards to the parent when it hits its limit.
    /// </summary>
    internal static class NestedScrollWheel
    {
        public static void Register()
        {
            EventManager.RegisterClassHandler(
                typeof(ScrollViewer),
                UIElement.PreviewMouseWheelEvent,
                new MouseWheelEventHandler(OnPreviewMouseWheel));
        }

        private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (e.Handled || sender is not ScrollViewer viewer)
                return;

            // Preview events tunnel from the outermost viewer down, so an outer viewer defers
            // whenever a nested viewer sits between it and the source; the nested viewer decides
            // when its own handler runs.
            if (HasInnerScrollViewer(viewer, e.OriginalSource))
                return;

            if (CanScrollInWheelDirection(viewer, e.Delta))
                return;

            e.Handled = true;

            if (VisualTreeHelper.GetParent(viewer) is not UIElement parent)
                return;

            // The bubbling MouseWheel is raised on the parent, so the next viewer up treats it as
            // ordinary wheel input.
            var forwarded = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = UIElement.MouseWheelEvent,
                Source = sender
            };
            parent.RaiseEvent(forwarded);
        }

        private static bool HasInnerScrollViewer(ScrollViewer viewer, object source)
        {
            var current = source as DependencyObject;
            while (current != null && current != viewer)
            {
                if (current is ScrollViewer)
                    return true;
                current = current is Visual
                    ? VisualTreeHelper.GetParent(current)
                    : LogicalTreeHelper.GetParent(current);
            }
            return false;
        }

        private static bool CanScrollInWheelDirection(ScrollViewer viewer, int delta)
        {
            // Shift means horizontal scrolling. A positive delta such as +120 scrolls back and
            // needs an offset above 0; a negative delta needs an offset below the scrollable
            // extent.
            if (Keyboard.Modifiers == ModifierKeys.Shift)
            {
                if (viewer.ScrollableWidth <= 0)
                    return false;
                return delta > 0
                    ? viewer.HorizontalOffset > 0
                    : viewer.HorizontalOffset < viewer.ScrollableWidth;
            }

            if (viewer.ScrollableHeight <= 0)
                return false;
            return delta > 0
                ? viewer.VerticalOffset > 0
                : viewer.VerticalOffset < viewer.ScrollableHeight;
        }
    }
}
