/*
 * Keeps the PasswordBox and the LoginViewModel password in step in both directions, since
 * PasswordBox.Password cannot be data-bound in WPF. It rewires view-model change notifications
 * when the data context changes. A shared flag stops each update from echoing back.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using SeldeVel.Client.ViewModels;

namespace SeldeVel.Client.Views;

/// <summary>
/// View responsável pela tela de login da aplicação.
/// </summary>
public partial class LoginView : UserControl
{
    /// <summary>
    /// True while either direction is writing, so the PasswordChanged or PropertyChanged event
    /// raised by that write returns early instead of looping.
    /// </summary>
    private bool _isSyncing;

    public LoginView()
    {
        InitializeComponent();
        DataContextChanged += LoginView_DataContextChanged;
    }

    private void LoginView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is INotifyPropertyChanged oldVm)
        {
            oldVm.PropertyChanged -= ViewModel_PropertyChanged;
        }

        if (e.NewValue is INotifyPropertyChanged newVm)
        {
            newVm.PropertyChanged += ViewModel_PropertyChanged;
            // Pushes the new view model's password into the box at once.
            SyncPasswordBox();
        }
    }

    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(LoginViewModel.Password) ||
            e.PropertyName == nameof(LoginViewModel.IsPasswordVisible))
        {
            SyncPasswordBox();
        }
    }

    private void PasswordInput_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_isSyncing)
        {
            return;
        }

        if (DataContext is LoginViewModel viewModel)
        {
            _isSyncing = true;
            viewModel.Password = PasswordInput.Password;
            _isSyncing = false;
        }
    }

    private void SyncPasswordBox()
    {
        if (_isSyncing)
        {
            return;
        }

        if (DataContext is LoginViewModel viewModel)
        {
            _isSyncing = true;
            // Writing only on a difference avoids resetting the box for an unchanged value; a null
            // view-model password clears the box.
            if (PasswordInput.Password != viewModel.Password)
            {
                PasswordInput.Password = viewModel.Password ?? string.Empty;
            }

            _isSyncing = false;
        }
    }
}
