using System.Windows;

namespace SeldeVel.Client;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
