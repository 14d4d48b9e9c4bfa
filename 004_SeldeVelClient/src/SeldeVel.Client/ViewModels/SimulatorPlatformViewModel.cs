using CommunityToolkit.Mvvm.ComponentModel;

namespace SeldeVel.Client.ViewModels;

/// <summary>Representa una plataforma de simulador con estilo visual para la UI.</summary>
public partial class SimulatorPlatformViewModel : ObservableObject
{
    /// <summary>
    /// Every style value starts empty rather than null, so bindings get a string until the platform
    /// is filled in.
    /// </summary>
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _icon = string.Empty;
    [ObservableProperty] private string _color = string.Empty;
    [ObservableProperty] private string _background = string.Empty;
    [ObservableProperty] private string _borderBrush = string.Empty;
}
