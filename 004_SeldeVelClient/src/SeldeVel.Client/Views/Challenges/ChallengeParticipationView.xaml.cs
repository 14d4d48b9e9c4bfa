/*
 * Code-behind for the challenge participation view; it only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace SeldeVel.Client.Views.Challenges;

public partial class ChallengeParticipationView : System.Windows.Controls.UserControl
{
    public ChallengeParticipationView()
    {
        InitializeComponent();
    }
}
