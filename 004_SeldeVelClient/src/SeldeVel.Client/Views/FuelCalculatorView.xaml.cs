/*
 * Code-behind that only loads the fuel calculator layout declared in XAML, with no logic of its
 * own.
 */
using System.Windows;
using System.Windows.Controls;
using SeldeVel.Client.Localization;
using SeldeVel.Client.ViewModels;
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Client.Views;

public partial class FuelCalculatorView : UserControl
{
    public FuelCalculatorView()
    {
        InitializeComponent();
    }
}
