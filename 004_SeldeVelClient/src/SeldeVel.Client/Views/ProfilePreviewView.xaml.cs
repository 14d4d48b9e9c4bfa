using System.Windows.Controls;

namespace SeldeVel.Client.Views;

/// <summary>A pilot's profile as others see it: the driver's own preview, or a visited pilot with the friendship
/// actions and challenge results.</summary>
public partial class ProfilePreviewView : UserControl
{
    public ProfilePreviewView()
    {
        InitializeComponent();
    }
}
