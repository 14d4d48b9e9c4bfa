/*
 * Shows an attempt summary modally while its view model's RunAsync works with a cancellation token
 * owned by the dialog. RunAsync starts once the window has loaded, and the token is cancelled on
 * Closed, so the running work is told to stop when the window goes away. The Close button, Escape
 * or Enter all close the window.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using SeldeVel.Client.ViewModels.Challenges;

namespace SeldeVel.Client.Dialogs
{
    public partial class AttemptSummaryDialog : Window
    {
        private readonly CancellationTokenSource _following = new();

        private AttemptSummaryDialog(AttemptSummaryViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            // ConfigureAwait(true) keeps any continuation on the UI thread that owns the window.
            Loaded += async (_, _) => await viewModel.RunAsync(_following.Token).ConfigureAwait(true);
            Closed += (_, _) => _following.Cancel();
        }

        public static void Show(AttemptSummaryViewModel viewModel)
        {
            var dialog = new AttemptSummaryDialog(viewModel);
            ModalBackdrop.Attach(dialog);
            dialog.ShowDialog();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key is Key.Escape or Key.Enter)
            {
                Close();
                e.Handled = true;
            }
        }
    }
}
