using System.Windows;
using System.Windows.Input;
using SeldeVel.Client.Services;
using SeldeVel.Client.ViewModels;

namespace SeldeVel.Client;

public partial class MainWindow : Window
{
    private System.Windows.Forms.NotifyIcon? _trayIcon;

    public MainWindow()
    {
        InitializeComponent();
        DataContext = new MainViewModel(new ApiClient());
    }

    /// <summary>Shows the window in front of the others (a second launch hands its activation here).</summary>
    public void BringToFront()
    {
        // The tray icon shows only while the window is hidden, so it goes away once the window is
        // back.
        if (_trayIcon is not null) _trayIcon.Visible = false;
        Show();
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
        // Setting Topmost and clearing it again raises the window above the others without leaving
        // it pinned on top.
        Topmost = true;
        Topmost = false;
        Focus();
    }

    /// <summary>With "minimize to the tray" on, a minimized window leaves the taskbar until it is brought back.</summary>
    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        if (WindowState == WindowState.Minimized && DataContext is MainViewModel { MinimizeToTray: true })
        {
            Hide();
            // The icon is made on the first tray minimize, reused after that, and disposed in
            // OnClosed.
            if (_trayIcon is null)
            {
                _trayIcon = new System.Windows.Forms.NotifyIcon
                {
                    Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!),
                    Text = Title,
                };
                _trayIcon.Click += (_, _) => BringToFront();
            }
            _trayIcon.Visible = true;
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // Disposing removes the icon from the notification area as the window closes.
        _trayIcon?.Dispose();
        base.OnClosed(e);
    }

    // A click on a language picks it (the list's selection is bound) and closes the choice.
    private void LanguageList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) =>
        LanguageToggle.IsChecked = false;
}
