using System.Windows;
using System.Windows.Input;
using SeldeVel.Client.Services;
using SeldeVel.Client.ViewModels;

namespace SeldeVel.Client;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        DataContext = new MainViewModel(new ApiClient());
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

    /// <summary>With "minimize to the tray" on, a minimized window leaves the taskbar until it is brought back.</summary>
    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        if (WindowState == WindowState.Minimized && DataContext is MainViewModel { MinimizeToTray: true })
            Hide();
    }

    // A click on a language picks it (the list's selection is bound) and closes the choice.
    private void LanguageList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) =>
        LanguageToggle.IsChecked = false;
}
