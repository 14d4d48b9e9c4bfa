/*
 * Code-behind for this control only loads its XAML markup.
 */
using System.Windows.Controls;

namespace SeldeVel.Client.Components
{
    public partial class VersionWatermark : UserControl
    {
        public VersionWatermark()
        {
            InitializeComponent();
        }
    }
}
