/*
 * Code-behind that only loads the hub home layout from XAML.
 */
using System.Windows;
using System.Windows.Controls;
using SeldeVel.Client.ViewModels;

namespace SeldeVel.Client.Views;

public partial class HubHomeView : UserControl
{
    public HubHomeView()
    {
        InitializeComponent();
    }
}
