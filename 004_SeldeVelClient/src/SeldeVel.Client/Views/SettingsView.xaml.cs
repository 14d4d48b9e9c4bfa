/*
 * Code-behind that keeps three PasswordBox controls and the settings view model's password input
 * properties synchronized both ways, because PasswordBox.Password is not a bindable dependency
 * property. Edits in a box are copied into the view model. Changes to those three view model
 * properties are copied back into the boxes. The shared _isSyncing flag blocks the echo each write
 * would otherwise trigger on the other side.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using SeldeVel.Client.ViewModels;

namespace SeldeVel.Client.Views
{
    public partial class SettingsView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// True while one side is being written, so a resulting PasswordChanged or PropertyChanged
        /// does not write back and loop.
        /// </summary>
        private bool _isSyncing;

        public SettingsView()
        {
            InitializeComponent();
            DataContextChanged += SettingsView_DataContextChanged;
        }

        private void SettingsView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is INotifyPropertyChanged oldVm)
                oldVm.PropertyChanged -= ViewModel_PropertyChanged;

            // Subscribes to any INotifyPropertyChanged, but the sync methods act only when the
            // DataContext is a SettingsViewModel.
            if (e.NewValue is INotifyPropertyChanged newVm)
            {
                newVm.PropertyChanged += ViewModel_PropertyChanged;
                // Fills the boxes from the new view model's current values.
                SyncPasswordBoxes();
            }
        }

        private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(SettingsViewModel.CurrentPasswordInput):
                case nameof(SettingsViewModel.NewPasswordInput):
                case nameof(SettingsViewModel.ConfirmPasswordInput):
                    SyncPasswordBoxes();
                    break;
            }
        }

        private void CurrentPwdBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (_isSyncing || DataContext is not SettingsViewModel vm) return;
            // If the view model raises PropertyChanged during this assignment, SyncPasswordBoxes
            // sees the flag and returns.
            _isSyncing = true;
            vm.CurrentPasswordInput = CurrentPwdBox.Password;
            _isSyncing = false;
        }

        private void NewPwdBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (_isSyncing || DataContext is not SettingsViewModel vm) return;
            _isSyncing = true;
            vm.NewPasswordInput = NewPwdBox.Password;
            _isSyncing = false;
        }

        private void ConfirmPwdBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (_isSyncing || DataContext is not SettingsViewModel vm) return;
            _isSyncing = true;
            vm.ConfirmPasswordInput = ConfirmPwdBox.Password;
            _isSyncing = false;
        }

        private void SyncPasswordBoxes()
        {
            if (_isSyncing || DataContext is not SettingsViewModel vm) return;
            _isSyncing = true;

            // Only boxes whose text differs are written, and null view model values become empty
            // strings. For example, a null NewPasswordInput empties NewPwdBox.
            if (CurrentPwdBox.Password != vm.CurrentPasswordInput)
                CurrentPwdBox.Password = vm.CurrentPasswordInput ?? string.Empty;

            if (NewPwdBox.Password != vm.NewPasswordInput)
                NewPwdBox.Password = vm.NewPasswordInput ?? string.Empty;

            if (ConfirmPwdBox.Password != vm.ConfirmPasswordInput)
                ConfirmPwdBox.Password = vm.ConfirmPasswordInput ?? string.Empty;

            _isSyncing = false;
        }
    }
}
