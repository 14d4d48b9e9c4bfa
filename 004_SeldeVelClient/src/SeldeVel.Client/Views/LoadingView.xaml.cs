/*
 * Code-behind that only loads the startup screen layout from XAML.
 */
using System.Windows.Controls;

namespace SeldeVel.Client.Views;

/// <summary>Ecrã de arranque.</summary>
public partial class LoadingView : UserControl
{
    public LoadingView()
    {
        InitializeComponent();
    }
}
