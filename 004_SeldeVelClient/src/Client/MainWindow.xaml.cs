using System.Windows;
using System.Windows.Controls;

namespace SeldeVel.Client;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>Shows the window in front of the others (a second launch hands its activation here).</summary>
    public void BringToFront()
    {
        Show();
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
        Topmost = true;
        Topmost = false;
        Focus();
    }

    private void LanguageList_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
        LanguageToggle.IsChecked = false;
}
