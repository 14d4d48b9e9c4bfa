using System.Windows;
using System.Windows.Controls;

namespace SeldeVel.Client.Components;

/// <summary>
/// Reusable settings block. Holds no session-specific state itself.
/// </summary>
public partial class SessionCleanupSettings : UserControl
{
    /// <summary>
    /// Only loads the markup; the control has no fields.
    /// </summary>
    public SessionCleanupSettings()
    {
        InitializeComponent();
    }
}
