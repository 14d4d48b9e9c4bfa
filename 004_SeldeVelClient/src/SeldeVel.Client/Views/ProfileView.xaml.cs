using System.Windows.Controls;

namespace SeldeVel.Client.Views;

/// <summary>The driver's own profile: personal data, avatar, favourite games, hardware and linked accounts.</summary>
public partial class ProfileView : UserControl
{
    public ProfileView()
    {
        InitializeComponent();
    }
}
