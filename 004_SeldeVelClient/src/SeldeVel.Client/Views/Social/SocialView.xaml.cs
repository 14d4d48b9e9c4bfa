/*
 * Code-behind for the social view; it only loads its XAML content.
 */
using System.Windows.Controls;

namespace SeldeVel.Client.Views.Social;

public partial class SocialView : UserControl
{
    public SocialView()
    {
        InitializeComponent();
    }
}
