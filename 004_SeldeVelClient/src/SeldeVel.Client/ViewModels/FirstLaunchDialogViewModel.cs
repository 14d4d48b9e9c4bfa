/*
 * Drives the first-launch dialog for a simulator, where the user chooses the program to start it
 * with and, when setups are supported, a setup folder. The constructor stores the setup root and
 * then builds the preset list. Building the list selects the first preset, and that selection
 * fills ToolPath from the preset's suggested executable when that file exists. The browse commands
 * and the change hooks keep ToolPath, SetupRoot and the derived display properties in step.
 * CanConfirm collects every rule the choice must pass, including Pista-specific path checks and
 * the acs.exe requirement in challenge mode.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using SeldeVel.Client.Localization;
using SeldeVel.Client.Services.Launcher;

namespace SeldeVel.Client.ViewModels;

/// <summary>
/// SuggestedPath is only copied into ToolPath when the preset is selected and the file exists.
/// IsCustom shows the free name field and relaxes the Pista executable check.
/// </summary>
public sealed class LaunchPreset
{
    public required string Name { get; init; }
    public string? SuggestedPath { get; init; }
    public required string BrowseHint { get; init; }
    public bool IsCustom { get; init; }
}

/// <summary>
/// Primera vez por simulador — el usuario elige la herramienta
/// (p.ej. ACS.exe vs Content Manager).
/// </summary>
public partial class FirstLaunchDialogViewModel : ObservableObject
{
    public string CatalogId { get; }
    public string DisplayName { get; }
    public ObservableCollection<LaunchPreset> Presets { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCustomName))]
    [NotifyPropertyChangedFor(nameof(CanConfirm))]
    private LaunchPreset? _selectedPreset;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConfirm))]
    private string _customName = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConfirm))]
    private string _toolPath = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConfirm))]
    private string _setupRoot = string.Empty;

    public bool ShowCustomName => SelectedPreset?.IsCustom == true;

    /// <summary>Nombre con el que aparece en la barra de lanzadores.</summary>
    public string ToolName => SelectedPreset?.IsCustom == true
        ? (string.IsNullOrWhiteSpace(CustomName) ? Path.GetFileNameWithoutExtension(ToolPath) ?? string.Empty : CustomName.Trim())
        : SelectedPreset?.Name ?? string.Empty;

    public bool SupportsSetups { get; }
    public bool ForChallenge { get; }

    /// <summary>
    /// This reads the disk each time it is evaluated, and it is re-raised whenever any of the four
    /// backing fields changes. In challenge mode, "C:\AC\AssettoCorsa.exe" fails even though the
    /// file exists, because only a file named acs.exe is accepted, compared case-insensitively.
    /// </summary>
    public bool CanConfirm =>
        !string.IsNullOrWhiteSpace(ToolPath)
        && File.Exists(ToolPath)
        && (!SupportsSetups || !string.IsNullOrWhiteSpace(SetupRoot))
        && PistaPathsAreValid()
        && (!ForChallenge || string.Equals(Path.GetFileName(ToolPath), "acs.exe", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Key precedence: challenge mode first, then the Pista catalog, then whether setups are
    /// supported. DisplayName is passed as the format argument.
    /// </summary>
    public string FirstLaunchHint => Loc.T(
        ForChallenge
            ? "challenges.selectAcExecutable"
            : CatalogId == "pista_motorsport"
                ? "hub.pistaFirstLaunchHint"
                : SupportsSetups
                    ? "hub.firstLaunchHint"
                    : "hub.firstLaunchHintNoSetups",
        DisplayName);

    /// <summary>
    /// Other catalogs always pass. For Pista, the setup root must resolve to an installation.
    /// Unless the custom preset is chosen, the full tool path must also match that installation's
    /// executable, ignoring case.
    /// </summary>
    private bool PistaPathsAreValid()
    {
        if (CatalogId != "pista_motorsport")
            return true;
        var installation = PistaInstallationDiscovery.FromSetupRoot(SetupRoot);
        if (installation == null)
            return false;
        return SelectedPreset?.IsCustom == true
            || string.Equals(Path.GetFullPath(ToolPath), installation.Executable, StringComparison.OrdinalIgnoreCase);
    }

    public bool HasToolPath => !string.IsNullOrWhiteSpace(ToolPath);
    public string ToolPathDisplay => HasToolPath
        ? WindowsPathFormat.ForDisplay(ToolPath)
        : SelectedPreset?.BrowseHint ?? Loc.T("hub.chooseExe");

    public bool HasSetupRoot => !string.IsNullOrWhiteSpace(SetupRoot);
    public string SetupRootDisplay => HasSetupRoot ? SetupRoot : Loc.T("hub.noSetupFolder");

    public bool ShowSharedMemoryHint =>
        CatalogId.Equals("ams2", StringComparison.OrdinalIgnoreCase);

    public string SharedMemoryHint => Loc.T("hub.ams2MemoryShort");

    public bool ShowUdpHint => SeldeVel.Shared.Setups.SimulatorCatalog.IsF1Title(CatalogId);
    public string UdpHint => Loc.T("hub.f1UdpShort");

    public FirstLaunchDialogViewModel(
        string catalogId,
        string displayName,
        string suggestedRoot,
        string? detectedInstallPath,
        bool supportsSetups = true,
        bool forChallenge = false)
    {
        CatalogId = catalogId;
        DisplayName = displayName;
        SupportsSetups = supportsSetups;
        ForChallenge = forChallenge;
        // This is set before BuildPresets. Selecting the first preset can set ToolPath, and for
        // Pista the ToolPath hook may then replace this suggested root with the discovered one.
        SetupRoot = suggestedRoot;
        BuildPresets(detectedInstallPath);
        // Re-evaluate cached localized properties when the UI language switches.
        Loc.Instance.LanguageChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(FirstLaunchHint));
            OnPropertyChanged(nameof(ToolPathDisplay));
            OnPropertyChanged(nameof(SetupRootDisplay));
            OnPropertyChanged(nameof(SharedMemoryHint));
            OnPropertyChanged(nameof(UdpHint));
        };
    }

    [RelayCommand]
    private void BrowseTool()
    {
        var dlg = new OpenFileDialog
        {
            Title = Loc.T("hub.chooseToolTitle",
                SelectedPreset?.Name ?? Loc.T("hub.tool"),
                DisplayName),
            Filter = Loc.T("hub.exeFilter"),
            CheckFileExists = true,
        };
        // Cancelling leaves ToolPath untouched.
        if (dlg.ShowDialog() != true)
            return;

        // The custom name is filled from the file name only when it is blank, so a name the user
        // already typed is kept.
        ToolPath = WindowsPathFormat.Normalize(dlg.FileName);
        if (ShowCustomName && string.IsNullOrWhiteSpace(CustomName))
            CustomName = Path.GetFileNameWithoutExtension(dlg.FileName);
    }

    [RelayCommand]
    private void BrowseSetupRoot()
    {
        var dlg = new OpenFolderDialog
        {
            Title = Loc.T("hub.setupFolderTitle", DisplayName),
            Multiselect = false,
        };
        // The dialog opens in the current root only when that folder still exists.
        if (!string.IsNullOrWhiteSpace(SetupRoot) && Directory.Exists(SetupRoot))
            dlg.InitialDirectory = SetupRoot;
        // Cancelling or returning an empty folder keeps the current root.
        if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.FolderName))
            SetupRoot = dlg.FolderName;
    }

    private void BuildPresets(string? detectedInstallPath)
    {
        var suggestedExe = FindOfficialExe(CatalogId, detectedInstallPath);

        // Content Manager has no SuggestedPath. When it is selected, ToolPath is cleared and the
        // user must browse for it.
        if (CatalogId == "assetto_corsa" && !ForChallenge)
        {
            Presets.Add(new LaunchPreset
            {
                Name = "Content Manager",
                BrowseHint = Loc.T("hub.contentManagerHint"),
            });
        }

        // The official preset is always added, which guarantees Presets[0] exists below. Its hint
        // shows the found path, or a localized prompt when nothing was detected.
        Presets.Add(new LaunchPreset
        {
            Name = DisplayName,
            SuggestedPath = suggestedExe,
            BrowseHint = suggestedExe is null
                ? Loc.T("hub.officialExeHint", DisplayName)
                : suggestedExe,
        });

        // In challenge mode there is no custom entry, so the official executable is the only
        // choice.
        if (!ForChallenge)
        {
            Presets.Add(new LaunchPreset
            {
                Name = Loc.T("hub.otherTool"),
                IsCustom = true,
                BrowseHint = Loc.T("hub.chooseExe"),
            });
        }

        // This assignment fires OnSelectedPresetChanged and fills ToolPath. For assetto_corsa
        // outside challenge mode, Content Manager is first, so ToolPath starts empty.
        SelectedPreset = Presets[0];
    }

    private void ApplyPresetPath(LaunchPreset? preset)
    {
        if (preset is null)
        {
            ToolPath = string.Empty;
            return;
        }

        // A suggested path whose file is missing gives an empty ToolPath, which keeps CanConfirm
        // false.
        ToolPath = !string.IsNullOrWhiteSpace(preset.SuggestedPath) && File.Exists(preset.SuggestedPath)
            ? WindowsPathFormat.Normalize(preset.SuggestedPath)
            : string.Empty;
    }

    private static string? FindOfficialExe(string catalogId, string? installDir)
    {
        // A blank or missing install directory yields no suggestion, so the official preset shows
        // its browse prompt.
        if (string.IsNullOrWhiteSpace(installDir) || !Directory.Exists(installDir))
            return null;

        if (catalogId == "pista_motorsport")
            return PistaInstallationDiscovery.FromManualPath(installDir)?.Executable;

        // Candidates are tried in order and the first existing file wins; for assetto_corsa,
        // acs.exe is preferred over AssettoCorsa.exe. iracing checks the ui subfolder before the
        // root. Unknown catalogs get an empty list and return null.
        var candidates = catalogId switch
        {
            "assetto_corsa" => new[] { "acs.exe", "AssettoCorsa.exe" },
            "acc" => new[] { "AC2-Win64-Shipping.exe", "AssettoCorsaCompetizione.exe" },
            "iracing" => new[] { Path.Combine("ui", "iRacingUI.exe"), "iRacingUI.exe" },
            "lmu" => new[] { "start_protected_game.exe", "Le Mans Ultimate.exe" },
            "ams2" => new[] { "AMS2AVX.exe", "AMS2.exe" },
            "f1_23" => new[] { "F1_23.exe" },
            "f1_24" => new[] { "F1_24.exe" },
            "f1_25" => new[] { "F1_25.exe" },
            _ => Array.Empty<string>(),
        };

        foreach (var name in candidates)
        {
            var path = Path.Combine(WindowsPathFormat.Normalize(installDir), name);
            if (File.Exists(path))
                return WindowsPathFormat.Normalize(path);
        }

        return null;
    }

    /// <summary>
    /// Changing preset overwrites any previously browsed ToolPath with the new preset's path, or
    /// with an empty path.
    /// </summary>
    partial void OnSelectedPresetChanged(LaunchPreset? value)
    {
        ApplyPresetPath(value);
        OnPropertyChanged(nameof(HasToolPath));
        OnPropertyChanged(nameof(ToolPathDisplay));
        OnPropertyChanged(nameof(ToolName));
    }

    partial void OnCustomNameChanged(string value) => OnPropertyChanged(nameof(ToolName));

    partial void OnToolPathChanged(string value)
    {
        // For Pista with a non-custom preset, picking the executable also sets the setup root from
        // the discovered installation. A custom preset leaves the chosen root alone.
        if (CatalogId == "pista_motorsport" && SelectedPreset?.IsCustom != true)
        {
            var installation = PistaInstallationDiscovery.FromManualPath(value);
            if (installation != null)
                SetupRoot = installation.SetupRoot;
        }
        OnPropertyChanged(nameof(HasToolPath));
        OnPropertyChanged(nameof(ToolPathDisplay));
        OnPropertyChanged(nameof(ToolName));
    }

    partial void OnSetupRootChanged(string value)
    {
        OnPropertyChanged(nameof(HasSetupRoot));
        OnPropertyChanged(nameof(SetupRootDisplay));
    }
}
