/*
 * Places a dialog over an owner window at the owner's screen position and size, so the dialog
 * serves as its backdrop. When no owner is given or found, the dialog is centred on screen
 * instead.
 */
using System.Linq;
using System.Windows;
using SeldeVel.Client;

namespace SeldeVel.Client.Dialogs;

internal static class ModalBackdrop
{
    public static void Attach(Window dialog, Window? owner = null)
    {
        owner ??= ResolveOwner(dialog);
        if (owner is null)
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            return;
        }

        dialog.Owner = owner;
        dialog.WindowStartupLocation = WindowStartupLocation.Manual;
        Cover(dialog, owner);
    }

    private static void Cover(Window dialog, Window owner)
    {
        // PointToScreen gives device pixels, so the origin is turned back into device-independent
        // units. At 150% scaling, for example, 300,150 becomes 200,100.
        var origin = owner.PointToScreen(new Point(0, 0));
        var source = PresentationSource.FromVisual(owner);

        if (source?.CompositionTarget is { } target)
        {
            var dips = target.TransformFromDevice.Transform(origin);
            dialog.Left = dips.X;
            dialog.Top = dips.Y;
        }
        else
        {
            dialog.Left = owner.Left;
            dialog.Top = owner.Top;
        }

        // ActualWidth and ActualHeight are 0 before the owner is laid out, so the requested size
        // is used then.
        dialog.Width = owner.ActualWidth > 0 ? owner.ActualWidth : owner.Width;
        dialog.Height = owner.ActualHeight > 0 ? owner.ActualHeight : owner.Height;
    }

    private static Window? ResolveOwner(Window dialog)
    {
        if (Application.Current is null)
        {
            return null;
        }

        // The order of preference is the active visible window other than the dialog, then the
        // visible main window, then any other visible window. If none qualifies, the result is
        // null.
        var other = Application.Current.Windows.OfType<Window>()
            .FirstOrDefault(w => !ReferenceEquals(w, dialog) && w.IsActive && w.IsVisible);
        if (other is not null)
        {
            return other;
        }

        var main = Application.Current.MainWindow;
        return main is not null && main.IsVisible && !ReferenceEquals(main, dialog)
            ? main
            : Application.Current.Windows.OfType<Window>()
                .FirstOrDefault(w => !ReferenceEquals(w, dialog) && w.IsVisible);
    }
}
