namespace SeldeVel.Client.Services.Launcher;

/// <summary>
/// How a title came to be recognised on this machine.
/// </summary>
public enum InstallSource
{
    None,
    Crack,
    WindowsRegistry,
    ProgramFiles,
    EaApp,
    EpicStore,
    SteamLibrary,
    MicrosoftStore,
    WindowsUninstall,
    KnownPath,
}

/// <summary>
/// Only Found sets IsInstalled. Any other instance reports not installed.
/// </summary>
public sealed class InstallEvidence
{
    public bool IsInstalled { get; init; }

    /// <summary>Game root or executable, whatever the source can prove.</summary>
    public string? DetectedPath { get; init; }

    public InstallSource Source { get; init; }

    public static InstallEvidence Found(string path, InstallSource source)
        => new() { IsInstalled = true, DetectedPath = path, Source = source };

    /// <summary>
    /// A single shared instance. Its init-only properties cannot be changed after construction.
    /// </summary>
    public static InstallEvidence None { get; } = new() { IsInstalled = false, Source = InstallSource.None };
}
