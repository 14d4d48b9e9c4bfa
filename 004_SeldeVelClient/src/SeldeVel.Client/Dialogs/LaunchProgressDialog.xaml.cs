/*
 * Shows launch progress from its view model in a modal dialog. Escape and dismiss close it with a
 * false result, while confirm gives true only when the phase is Ready.
 */
using System;
using System.Windows;
using System.Windows.Input;
using SeldeVel.Client.ViewModels;

namespace SeldeVel.Client.Dialogs;

public partial class LaunchProgressDialog : Window
{
    public LaunchProgressDialogViewModel ViewModel { get; }

    public LaunchProgressDialog(LaunchProgressDialogViewModel viewModel)
    {
        InitializeComponent();
        ViewModel = viewModel;
        DataContext = viewModel;
        ModalBackdrop.Attach(this);
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        CloseQuietly();
        e.Handled = true;
    }

    private void Dismiss_Click(object sender, RoutedEventArgs e) => CloseQuietly();

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = ViewModel.Phase == LaunchProgressPhase.Ready;
    }

    /// <summary>
    /// Setting DialogResult closes a window shown as a dialog, but it throws
    /// InvalidOperationException otherwise; Close is the fallback for that case.
    /// </summary>
    private void CloseQuietly()
    {
        try
        {
            DialogResult = false;
        }
        catch (InvalidOperationException)
        {
            Close();
        }
    }
}
