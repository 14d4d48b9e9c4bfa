/*
 * Code-behind for the setup library view; its constructor only loads the XAML-defined content,
 * with no extra logic.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using DrawingColor = System.Windows.Media.Color;
using SeldeVel.Client.ViewModels;

namespace SeldeVel.Client.Views
{
    public partial class SetupLibraryView : System.Windows.Controls.UserControl
    {
        public SetupLibraryView()
        {
            InitializeComponent();
        }
    }
}
