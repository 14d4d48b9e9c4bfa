/*
 * Code-behind for a challenge case view that takes over Tab in the response text box. When the
 * submit button is enabled, Tab sends focus straight to that button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SeldeVel.Client.ViewModels;

namespace SeldeVel.Client.Views.Challenges;

public partial class ChallengeCaseView : System.Windows.Controls.UserControl
{
    public ChallengeCaseView()
    {
        InitializeComponent();
    }

    private void ResponseTextBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Tab || sender is not System.Windows.UIElement textBox)
        {
            return;
        }

        var direction = System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift)
            ? FocusNavigationDirection.Previous
            : FocusNavigationDirection.Next;
        // Shift+Tab, or Tab while submit is disabled, falls back to normal keyboard traversal
        // starting from the text box.
        if (direction == FocusNavigationDirection.Next && SubmitButton.IsEnabled)
        {
            SubmitButton.Focus();
        }
        else
        {
            textBox.MoveFocus(new TraversalRequest(direction));
        }
        // Marking the key handled stops the default Tab processing from running after this manual
        // focus move.
        e.Handled = true;
    }
}
