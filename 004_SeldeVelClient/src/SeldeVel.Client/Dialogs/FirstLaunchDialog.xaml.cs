/*
 * A modal first-launch dialog bound to its view model, which is exposed as ViewModel so the caller
 * can read it after ShowDialog. Cancel and Escape set DialogResult to false. Confirm sets it to
 * true only while CanConfirm is true and otherwise does nothing. The constructor itself attaches
 * ModalBackdrop.
 */
using System.Windows;
using System.Windows.Input;
using SeldeVel.Client.ViewModels;

namespace SeldeVel.Client.Dialogs
{
    public partial class FirstLaunchDialog : Window
    {
        public FirstLaunchDialogViewModel ViewModel { get; }

        public FirstLaunchDialog(FirstLaunchDialogViewModel viewModel)
        {
            InitializeComponent();
            ViewModel = viewModel;
            DataContext = viewModel;

            ModalBackdrop.Attach(this);
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
                return;

            DialogResult = false;
            e.Handled = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            if (!ViewModel.CanConfirm)
                return;

            DialogResult = true;
        }
    }
}
