/*
 * Builds and shows a modal confirmation or alert whose icon, colours and button labels come from
 * its kind and button set. Show, Confirm, ConfirmWithCheckbox and Alert construct the dialog,
 * attach ModalBackdrop, block in ShowDialog and then read Result. The click and key handlers set
 * Result before they close the window through DialogResult. While the window is open, the texts
 * stored at construction are applied again whenever Loc raises LanguageChanged, so the stock
 * labels follow the language. Success, Info and both Error overloads open no window and pass the
 * message to AppToastService.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SeldeVel.Client.Localization;
using SeldeVel.Client.Services;

namespace SeldeVel.Client.Dialogs
{
    public partial class ConfirmDialog : Window
    {
        /// <summary>
        /// The button set, kind and the three texts are kept so OnLanguageChanged can rebuild the
        /// buttons from the same inputs the constructor used.
        /// </summary>
        private readonly ConfirmDialogButtons _buttons;
        private readonly ConfirmDialogKind _kind;
        private readonly bool _useDefaultTitle;
        private readonly string _confirmText;
        private readonly string _cancelText;
        private readonly string _extraText;
        /// <summary>
        /// Extra_Click runs this action without closing the dialog; a null action hides the extra
        /// button even when extraText is set.
        /// </summary>
        private readonly Action _onExtra;
        /// <summary>
        /// True when checkbox text was given; Confirm then stays disabled, and Confirm_Click does
        /// nothing, until the box is checked.
        /// </summary>
        private readonly bool _requiresCheckbox;

        // A dialog that declines to act with an OK-only choice is a failure, so the Window chrome's X counts
        // as OK — and still abandons the act. A dialog whose every choice is an answer marks the X as what it
        // is: a dismissal.
        private bool _distinguishDismissal;

        /// <summary>
        /// Read by the static entry points after ShowDialog returns. Confirm_Click or Dismiss sets
        /// it, and it stays at its default when X or Escape closes a dialog that distinguishes
        /// dismissal.
        /// </summary>
        public ConfirmDialogResult Result { get; private set; }

        private ConfirmDialog(string message, string title, ConfirmDialogButtons buttons, ConfirmDialogKind kind,
            string confirmText, string cancelText, string extraText, Action onExtra,
            string checkboxText = null)
        {
            InitializeComponent();

            _buttons = buttons;
            _kind = kind;
            // A custom title stays the caller's: only the stock heading follows the language.
            _useDefaultTitle = string.IsNullOrWhiteSpace(title);
            _confirmText = confirmText;
            _cancelText = cancelText;
            _extraText = extraText;
            // Must be assigned before the ApplyButtons call below, because that call reads
            // _onExtra to decide whether the extra button shows.
            _onExtra = onExtra;
            _requiresCheckbox = !string.IsNullOrWhiteSpace(checkboxText);

            ApplyTitle(title);
            MessageText.Text = message;
            ApplyKind(kind);
            ApplyButtons(buttons, kind, confirmText, cancelText, extraText);
            if (_requiresCheckbox)
            {
                // A wrapping TextBlock lets long consent text wrap instead of running on as a
                // single line.
                ConsentCheckBox.Content = new TextBlock { Text = checkboxText, TextWrapping = TextWrapping.Wrap };
                ConsentCheckBox.Visibility = Visibility.Visible;
                // Starts disabled; ConsentCheckBox_Changed enables it once the box is checked.
                ConfirmButton.IsEnabled = false;
            }

            // A modal outlives a language switch, and its labels are assigned once — subscribe for as long as it is open.
            Loaded += (_, _) => Loc.Instance.LanguageChanged += OnLanguageChanged;
            // Unsubscribing on Closed stops Loc.Instance from holding a delegate to the closed
            // window and updating it.
            Closed += (_, _) => Loc.Instance.LanguageChanged -= OnLanguageChanged;
        }

        private void OnLanguageChanged(object sender, EventArgs e)
        {
            // Invoke runs the update on the dialog's dispatcher thread, so the handler works
            // whichever thread raises LanguageChanged.
            Dispatcher.Invoke(() =>
            {
                if (_useDefaultTitle)
                    ApplyTitle(null);
                // The stored caller texts are passed again, so labels the caller set stay as they
                // are and only blank ones get a fresh stock translation; the message text is not
                // touched.
                ApplyButtons(_buttons, _kind, _confirmText, _cancelText, _extraText);
            });
        }

        private void ApplyTitle(string title)
        {
            // Null or whitespace falls back to the localized stock heading, as in ApplyTitle(null)
            // from OnLanguageChanged; the caption goes to both the window title and TitleText.
            var caption = string.IsNullOrWhiteSpace(title) ? Loc.T("dialog.confirmTitle") : title;
            Title = caption;
            TitleText.Text = caption;
        }

        public static ConfirmDialogResult Show(
            string message,
            string title,
            ConfirmDialogButtons buttons = ConfirmDialogButtons.Ok,
            ConfirmDialogKind kind = ConfirmDialogKind.Information,
            string confirmText = null,
            string cancelText = null,
            string extraText = null,
            Action onExtra = null,
            bool distinguishDismissal = false)
        {
            // Setting _distinguishDismissal after construction is enough, because it is read only
            // when the user closes the dialog.
            var dialog = new ConfirmDialog(message, title, buttons, kind, confirmText, cancelText, extraText, onExtra)
            {
                _distinguishDismissal = distinguishDismissal
            };
            ModalBackdrop.Attach(dialog);
            dialog.ShowDialog();
            return dialog.Result;
        }

        public static bool Confirm(
            string message,
            string title,
            ConfirmDialogKind kind = ConfirmDialogKind.Warning,
            string confirmText = null,
            string cancelText = null,
            string extraText = null,
            Action onExtra = null)
        {
            // Always YesNo with dismissal not distinguished, so Escape or X yields No and this
            // returns false.
            var result = Show(
                message,
                title,
                ConfirmDialogButtons.YesNo,
                kind,
                confirmText,
                cancelText,
                extraText,
                onExtra);
            return result == ConfirmDialogResult.Yes;
        }

        public static bool ConfirmWithCheckbox(string message, string title, string checkboxText,
            ConfirmDialogKind kind = ConfirmDialogKind.Question, string confirmText = null, string cancelText = null)
        {
            // Built directly because Show takes no checkbox text; Yes can only be reached after
            // the box is checked, and cancel, Escape and X give No.
            var dialog = new ConfirmDialog(message, title, ConfirmDialogButtons.YesNo, kind, confirmText, cancelText,
                extraText: null, onExtra: null, checkboxText: checkboxText);
            ModalBackdrop.Attach(dialog);
            dialog.ShowDialog();
            return dialog.Result == ConfirmDialogResult.Yes;
        }

        public static void Alert(
            string message,
            string title,
            ConfirmDialogKind kind = ConfirmDialogKind.Error,
            string confirmText = null)
        {
            // Ok-only, so every way out yields Ok, and the result is dropped.
            Show(message, title, ConfirmDialogButtons.Ok, kind, confirmText, null, null, null);
        }

        // Static helpers that route routine notifications to AppToastService;
        // ConfirmDialog itself is for decisions.
        public static void Success(string message, string title = null, string confirmText = null)
        {
            AppToastService.Current.Success(message);
        }

        public static void Info(string message)
        {
            AppToastService.Current.Info(message);
        }

        public static void Error(string message, string title = null, string confirmText = null)
        {
            // Without a title, the toast is headed by the localized common.error text.
            AppToastService.Current.Error(message, title: title ?? Loc.T("common.error"));
        }

        public static void Error(string userMessage, Exception ex)
        {
            AppToastService.Current.Error(userMessage, ex);
        }

        /// <summary>
        /// Each kind maps to a glyph, a glyph colour and a badge background; Information and any
        /// unlisted kind take the last arm.
        /// </summary>
        private void ApplyKind(ConfirmDialogKind kind)
        {
            (var icon, var foreground, var background) = kind switch
            {
                ConfirmDialogKind.Warning => ("\uE7BA", FindResource("AmarilloSolBrush") as Brush,
                    FindResource("DeepSteelBrush") as Brush),
                ConfirmDialogKind.Error => ("\uEA39", FindResource("DangerRedBrush") as Brush,
                    FindResource("ErrorBackgroundBrush") as Brush),
                ConfirmDialogKind.Success => ("\uE73E", FindResource("SuccessGreenBrush") as Brush,
                    FindResource("SuccessBackgroundBrush") as Brush),
                ConfirmDialogKind.Question => ("\uE897", FindResource("CelesteArgentinaBrush") as Brush,
                    FindResource("DeepSteelBrush") as Brush),
                _ => ("\uE946", FindResource("CelesteArgentinaBrush") as Brush,
                    FindResource("DeepSteelBrush") as Brush)
            };

            IconGlyph.Text = icon;
            IconGlyph.Foreground = foreground;
            IconBadge.Background = background;
        }

        private void ApplyButtons(ConfirmDialogButtons buttons, ConfirmDialogKind kind,
            string confirmText, string cancelText, string extraText)
        {
            // The extra button shows only when both a label and an action exist.
            if (string.IsNullOrWhiteSpace(extraText) || _onExtra == null)
            {
                ExtraButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                ExtraButton.Visibility = Visibility.Visible;
                ExtraButton.Content = extraText;
            }

            // An Ok-only dialog hides Cancel, and Confirm defaults to common.ok; any other button
            // set shows both buttons, defaulting to common.cancel and common.confirm.
            if (buttons == ConfirmDialogButtons.Ok)
            {
                CancelButton.Visibility = Visibility.Collapsed;
                ConfirmButton.Content = string.IsNullOrWhiteSpace(confirmText) ? Loc.T("common.ok") : confirmText;
            }
            else
            {
                CancelButton.Visibility = Visibility.Visible;
                CancelButton.Content = string.IsNullOrWhiteSpace(cancelText) ? Loc.T("common.cancel") : cancelText;
                ConfirmButton.Content = string.IsNullOrWhiteSpace(confirmText) ? Loc.T("common.confirm") : confirmText;
            }

            // Warning and Error get a red confirm button, Success a green one, and every other
            // kind a blue one.
            ConfirmButton.Background = kind switch
            {
                ConfirmDialogKind.Warning or ConfirmDialogKind.Error => FindResource("ActionRedBrush") as Brush,
                ConfirmDialogKind.Success => FindResource("SuccessGreenBrush") as Brush,
                _ => FindResource("CelesteArgentinaBrush") as Brush
            };
            // Green confirm: label dark (legible); blue/red confirm: label white.
            ConfirmButton.Foreground = kind == ConfirmDialogKind.Success
                ? FindResource("DarkObsidianBrush") as Brush
                : FindResource("PureOpticalWhiteBrush") as Brush;
        }

        /// <summary>
        /// Escape takes the same path as the chrome X; marking the key handled stops other handlers
        /// from acting on it.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
                return;

            CloseWithoutChoice();
            e.Handled = true;
        }

        private void Extra_Click(object sender, RoutedEventArgs e)
        {
            // The action runs with the dialog still open; if it throws, the exception becomes an
            // error toast instead of escaping the click handler, and the user can still choose.
            try
            {
                _onExtra?.Invoke();
            }
            catch (Exception ex)
            {
                AppToastService.Current.Error(Loc.T("common.error"), ex);
            }
        }

        // The Window chrome's X: a dialog that declines to act with an OK-only choice is a failure, so its X
        // counts as OK. A dialog whose every choice is an answer marks the X as what it is — a dismissal.
        private void CloseWithoutChoice()
        {
            // Close without a DialogResult leaves Result untouched, so the caller sees its default
            // value, not Ok or No.
            if (_distinguishDismissal)
                Close();
            else
                Dismiss();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => CloseWithoutChoice();

        /// <summary>
        /// Cancel always counts as an answer: it goes through Dismiss even when dismissal is
        /// distinguished.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e) => Dismiss();

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            // Enforces the checkbox rule even if a confirm click arrives while the box is
            // unchecked.
            if (_requiresCheckbox && ConsentCheckBox.IsChecked != true)
                return;
            // The button set decides the positive result, Ok for Ok-only and Yes otherwise;
            // setting DialogResult then closes the modal.
            Result = _buttons == ConfirmDialogButtons.Ok
                ? ConfirmDialogResult.Ok
                : ConfirmDialogResult.Yes;
            DialogResult = true;
        }

        private void ConsentCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            // Unchecking the box disables Confirm again.
            if (_requiresCheckbox)
                ConfirmButton.IsEnabled = ConsentCheckBox.IsChecked == true;
        }

        private void Dismiss()
        {
            // An Ok-only dialog has no negative answer, so dismissing it still reports Ok; any
            // other button set reports No.
            Result = _buttons == ConfirmDialogButtons.Ok
                ? ConfirmDialogResult.Ok
                : ConfirmDialogResult.No;
            DialogResult = false;
        }
    }
}
