/*
 * Holds one simulator card's bindable fields and builds the default card list from
 * Assets/simulators.json under the application's base directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SeldeVel.Client.ViewModels;

public partial class SimulatorCardViewModel : ObservableObject
{
    [ObservableProperty] private string _id = string.Empty;
    [ObservableProperty] private string _displayName = string.Empty;
    [ObservableProperty] private string _developer = string.Empty;
    [ObservableProperty] private string _imagePath = string.Empty;
    [ObservableProperty] private List<SimulatorPlatformViewModel> _platforms = new();
    [ObservableProperty] private bool _isChecked;
    [ObservableProperty] private bool _isInteractive = true;

    /// <summary>
    /// A missing file, any read or parse exception, or a JSON null all yield an empty list. The
    /// exception is swallowed, so callers cannot tell these cases apart.
    /// </summary>
    public static List<SimulatorCardViewModel> GetDefaultCatalog()
    {
        try
        {
            var jsonPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "simulators.json");
            if (File.Exists(jsonPath))
            {
                var jsonText = File.ReadAllText(jsonPath);
                // Case-insensitive matching lets camel-case JSON keys fill the generated
                // PascalCase properties.
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                return JsonSerializer.Deserialize<List<SimulatorCardViewModel>>(jsonText, options) ?? new List<SimulatorCardViewModel>();
            }
        }
        catch (Exception)
        {
        }
        return new List<SimulatorCardViewModel>();
    }
}
