using System.Windows.Controls;
using System.Windows.Input;

namespace SeldeVel.Client.Views.Challenges
{
    /// <summary>Bloque entero del Panel: la rueda sobre el board desplaza el detalle, nunca el board.</summary>
    public partial class ChallengesView : UserControl
    {
        public ChallengesView()
        {
            InitializeComponent();
        }

        private void BoardGrid_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (e.Handled)
                return;
            // The board itself never scrolls. A delta of +120 (wheel up) moves the detail 120
            // units toward its top.
            e.Handled = true;
            DetailScroll.ScrollToVerticalOffset(DetailScroll.VerticalOffset - e.Delta);
        }
    }
}
