/*
 * Code-behind whose constructor only loads the control's XAML-defined content.
 */
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace SeldeVel.Client.Components;

public partial class InlineSpinner : UserControl
{
    public InlineSpinner()
    {
        InitializeComponent();
    }
}
