/*
 * Shows the session filter view model in a modal window: Show returns true only when Apply set
 * DialogResult to true, while Cancel, Escape or closing the window gives false. The search box
 * gets focus once the window has loaded.
 */
using System.Windows;
using System.Windows.Input;
using SeldeVel.Client.ViewModels;

namespace SeldeVel.Client.Dialogs
{
    public partial class AnalysisSessionFiltersDialog : Window
    {
        public AnalysisSessionFiltersDialog(AnalysisSessionFiltersViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            Loaded += (_, _) => SearchInput.Focus();
            // Runs on every close, whether the user applied or cancelled, so the view model's
            // CancelPendingOptions always gets the last call.
            Closed += (_, _) => viewModel.CancelPendingOptions();
        }

        public static bool Show(AnalysisSessionFiltersViewModel viewModel)
        {
            var dialog = new AnalysisSessionFiltersDialog(viewModel);
            ModalBackdrop.Attach(dialog);
            return dialog.ShowDialog().GetValueOrDefault();
        }

        private void ApplyClick(object sender, RoutedEventArgs e) =>
            DialogResult = true;

        private void CancelClick(object sender, RoutedEventArgs e) => DialogResult = false;

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
                return;
            DialogResult = false;
            e.Handled = true;
        }
    }
}
