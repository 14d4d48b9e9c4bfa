using System.Windows.Controls;

namespace SeldeVel.Client.Views;

/// <summary>Completes the profile after the first sign-in (or joins an existing account by e-mail code).</summary>
public partial class OnboardingView : UserControl
{
    public OnboardingView()
    {
        InitializeComponent();
    }
}
