/*
 * Code-behind that only loads the game title layout from XAML.
 */
using System.Windows.Controls;

namespace SeldeVel.Client.Views;

public partial class GameTitleView : UserControl
{
    public GameTitleView()
    {
        InitializeComponent();
    }
}
