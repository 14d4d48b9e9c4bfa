using SeldeVel.Client.ViewModels;
namespace SeldeVel.Client.Views
{
    /// <summary>
    /// Lógica de interacción para TelemetryView.xaml
    /// </summary>
    public partial class TelemetryView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Only loads the XAML; this class adds no behaviour of its own.
        /// </summary>
        public TelemetryView()
        {
            InitializeComponent();
        }
    }
}
