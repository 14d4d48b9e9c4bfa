/*
 * Code-behind for the notifications view; it only loads its XAML content.
 */
using System.Windows.Controls;

namespace SeldeVel.Client.Views.Social;

public partial class NotificationsView : UserControl
{
    public NotificationsView()
    {
        InitializeComponent();
    }
}
