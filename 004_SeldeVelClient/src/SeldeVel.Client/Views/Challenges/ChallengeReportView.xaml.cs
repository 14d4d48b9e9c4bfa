/*
 * Code-behind for the challenge report view; the constructor only builds its XAML-defined
 * component tree.
 */
using System.Windows;
using System.Windows.Controls;

namespace SeldeVel.Client.Views.Challenges;

public partial class ChallengeReportView : System.Windows.Controls.UserControl
{
    public ChallengeReportView()
    {
        InitializeComponent();
    }
}
